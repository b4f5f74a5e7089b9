/*
 * A hand-built Windows Forms view for the formula builder: the presenter pushes service groups,
 * services and endpoints into three cascading combo boxes and reacts to the selection events they
 * raise, while the form mirrors a bound model's field lists and description. Each list setter
 * raises its selection event once after binding, so a handler that answers ServiceGroupSelected by
 * setting Services, and ServiceSelected by setting EndPoints, fills the whole chain from one
 * assignment. Parameter inputs live in a table handed to DynamicControlsView, and closing unhooks
 * the model before ViewClosed fires.
 */
using OpenApiClientLib.Contract;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZenreVex.Application.CTP.MVP.DynamicControl;
using ZenreVex.Application.CTP.ServiceModel;

namespace ZenreVex.Application.CTP.MVP
{
    /// <summary>
    /// The formula builder window (ribbon button "Formula Builder"). Its controls are created in
    /// code; the Presenter fills them and handles their events.
    /// </summary>
    public class Samples : Form, IView
    {
        private ComboBox _serviceGroupComboBox;
        private ComboBox _serviceComboBox;
        private ComboBox _endPointComboBox;
        private Label _descriptionLabel;
        private TableLayoutPanel _parametersPanel;
        private ListBox _availableListBox;
        private ListBox _selectedListBox;
        private CheckBox _includeHeaderCheckBox;
        private ErrorProvider _errorProvider;
        private IModel _model;
        /// <summary>
        /// Set while a list is being bound, so the selection changes that binding causes raise no
        /// event; the setter raises one afterwards.
        /// </summary>
        private bool _binding;

        public event EventHandler ServiceGroupSelected;
        public event EventHandler ServiceSelected;
        public event EventHandler EndPointSelected;
        public event EventHandler<MoveItems> ItemsMoving;
        public event EventHandler InsertFormula;
        public event EventHandler ViewClosed;

        public Samples()
        {
            InitializeComponent();
        }

        public IList<ServicesGroup> ServiceGroups
        {
            set
            {
                Bind(_serviceGroupComboBox, value, "ServiceGroupType");
                // Raised even for an empty list, in which case SelectedServiceGroup is null.
                ServiceGroupSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        public ServicesGroup SelectedServiceGroup => _serviceGroupComboBox.SelectedItem as ServicesGroup;

        public IList<Service> Services
        {
            set
            {
                Bind(_serviceComboBox, value, "Name");
                ServiceSelected?.Invoke(this, EventArgs.Empty);
            }
        }

        public Service SelectedService => _serviceComboBox.SelectedItem as Service;

        public IList<EndPoint> EndPoints
        {
            set
            {
                Bind(_endPointComboBox, value, "BaseUrlWithOperation");
                // Routed through OnEndPointSelected so the error marks and the header checkbox are
                // reset along with the event.
                OnEndPointSelected();
            }
        }

        public EndPoint SelectedEndPoint => _endPointComboBox.SelectedItem as EndPoint;

        public bool IncludeHeader => _includeHeaderCheckBox.Checked;

        public void BindModel(IModel model)
        {
            _model = model;
            // A model without change notification is read only here, so its lists and description
            // change only through another BindModel call.
            if (_model is INotifyPropertyChanged notifyingModel)
            {
                notifyingModel.PropertyChanged += Model_PropertyChanged;
            }
            _availableListBox.DataSource = _model.Columns;
            _selectedListBox.DataSource = _model.AddedColumns;
            _descriptionLabel.Text = _model.Description;
        }

        public IDynamicControlsView CreateDynamicControlsView(IApiClient apiClient)
        {
            // Each call builds a new controls view over the same parameter table and error
            // provider.
            return new DynamicControlsView(_parametersPanel, apiClient, _errorProvider, this);
        }

        /// <summary>
        /// The parameter table's Validating resets IsValidated and each required input's
        /// Validating clears it when the input is empty, so the table (a child of the form) is
        /// validated alone first and its inputs after it; the table itself is not selectable.
        /// </summary>
        public void ValidateParameters()
        {
            ValidateChildren(ValidationConstraints.ImmediateChildren);
            ValidateChildren(ValidationConstraints.Selectable);
        }

        public void ShowMessage(string message)
        {
            MessageBox.Show(this, message, Text);
        }

        /// <summary>
        /// Safe to call from any thread.
        /// </summary>
        public void CloseForm()
        {
            // From another thread the close is posted to the UI thread, and this returns without
            // waiting for it.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(Close));
                return;
            }
            Close();
        }

        private void Bind(ComboBox comboBox, object list, string displayMember)
        {
            _binding = true;
            try
            {
                comboBox.DataSource = list;
                comboBox.DisplayMember = displayMember;
            }
            finally
            {
                // Reset in finally so a failed binding cannot leave every later selection change
                // silenced.
                _binding = false;
            }
        }

        private void OnEndPointSelected()
        {
            _errorProvider.Clear();
            // Only GET endpoints may include a header. With no endpoint the comparison is false
            // and the box is disabled, though IncludeHeader still reports its checked state.
            _includeHeaderCheckBox.Enabled = SelectedEndPoint?.EndPointType == HttpVerb.Get;
            EndPointSelected?.Invoke(this, EventArgs.Empty);
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored.
            switch (e.PropertyName)
            {
                case "Columns":
                    _availableListBox.DataSource = _model.Columns;
                    break;
                case "AddedColumns":
                    _selectedListBox.DataSource = _model.AddedColumns;
                    break;
                case "Description":
                    _descriptionLabel.Text = _model.Description;
                    break;
            }
        }

        private void MoveButton_Click(ListBox from, ListBox to, ButtonType button)
        {
            // Only announces the move, with its source, target and button; the lists change only
            // if a handler updates the model.
            ItemsMoving?.Invoke(this, new MoveItems { From = from, To = to, Button = button });
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_model is INotifyPropertyChanged notifyingModel)
            {
                notifyingModel.PropertyChanged -= Model_PropertyChanged;
            }
            base.OnFormClosed(e);
            // Raised after the base method, so FormClosed subscribers run first and the model is
            // already unhooked.
            ViewClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The Close button skips validation so the form can close while a parameter is invalid;
        /// Enter triggers Insert and Escape triggers Close.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Formula Builder";
            ClientSize = new Size(780, 590);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;

            _errorProvider = new ErrorProvider { ContainerControl = this, BlinkStyle = ErrorBlinkStyle.NeverBlink };

            _serviceGroupComboBox = new ComboBox { Location = new Point(105, 12), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _serviceGroupComboBox.SelectedIndexChanged += (s, e) =>
            {
                if (!_binding) ServiceGroupSelected?.Invoke(this, EventArgs.Empty);
            };
            _serviceComboBox = new ComboBox { Location = new Point(385, 12), Width = 383, DropDownStyle = ComboBoxStyle.DropDownList };
            _serviceComboBox.SelectedIndexChanged += (s, e) =>
            {
                if (!_binding) ServiceSelected?.Invoke(this, EventArgs.Empty);
            };
            _endPointComboBox = new ComboBox { Location = new Point(105, 44), Width = 663, DropDownStyle = ComboBoxStyle.DropDownList };
            _endPointComboBox.SelectedIndexChanged += (s, e) =>
            {
                if (!_binding) OnEndPointSelected();
            };
            _descriptionLabel = new Label { Location = new Point(12, 76), Size = new Size(756, 34) };

            _parametersPanel = new TableLayoutPanel { Location = new Point(12, 132), Size = new Size(756, 150), AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };

            _availableListBox = new ListBox { Location = new Point(12, 310), Size = new Size(332, 232), SelectionMode = SelectionMode.MultiExtended };
            _selectedListBox = new ListBox { Location = new Point(436, 310), Size = new Size(332, 232), SelectionMode = SelectionMode.MultiExtended };

            var addButton = new Button { Text = ">", Location = new Point(356, 340), Size = new Size(68, 26) };
            addButton.Click += (s, e) => MoveButton_Click(_availableListBox, _selectedListBox, ButtonType.Add);
            var addAllButton = new Button { Text = ">>", Location = new Point(356, 372), Size = new Size(68, 26) };
            addAllButton.Click += (s, e) => MoveButton_Click(_availableListBox, _selectedListBox, ButtonType.AddAll);
            var removeButton = new Button { Text = "<", Location = new Point(356, 430), Size = new Size(68, 26) };
            removeButton.Click += (s, e) => MoveButton_Click(_selectedListBox, _availableListBox, ButtonType.Remove);
            var removeAllButton = new Button { Text = "<<", Location = new Point(356, 462), Size = new Size(68, 26) };
            removeAllButton.Click += (s, e) => MoveButton_Click(_selectedListBox, _availableListBox, ButtonType.RemoveAll);

            _includeHeaderCheckBox = new CheckBox { Text = "Include header", Location = new Point(12, 554), AutoSize = true, Checked = true };
            var insertButton = new Button { Text = "Insert", Location = new Point(560, 552), Size = new Size(100, 28) };
            insertButton.Click += (s, e) => InsertFormula?.Invoke(this, EventArgs.Empty);
            var closeButton = new Button { Text = "Close", Location = new Point(668, 552), Size = new Size(100, 28), CausesValidation = false };
            closeButton.Click += (s, e) => Close();

            Controls.AddRange(new Control[]
            {
                new Label { Text = "Service group", Location = new Point(12, 15), AutoSize = true },
                _serviceGroupComboBox,
                new Label { Text = "Service", Location = new Point(320, 15), AutoSize = true },
                _serviceComboBox,
                new Label { Text = "Endpoint", Location = new Point(12, 47), AutoSize = true },
                _endPointComboBox,
                _descriptionLabel,
                new Label { Text = "Parameters", Location = new Point(12, 114), AutoSize = true },
                _parametersPanel,
                new Label { Text = "Available fields", Location = new Point(12, 292), AutoSize = true },
                new Label { Text = "Selected fields", Location = new Point(436, 292), AutoSize = true },
                _availableListBox,
                addButton,
                addAllButton,
                removeButton,
                removeAllButton,
                _selectedListBox,
                _includeHeaderCheckBox,
                insertButton,
                closeButton
            });
            AcceptButton = insertButton;
            CancelButton = closeButton;
        }
    }
}
