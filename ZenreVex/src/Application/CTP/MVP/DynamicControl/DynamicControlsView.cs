/*
 * Builds a two-column form inside a TableLayoutPanel from a list of Parameter descriptions, then
 * lets the caller read values back and write into whichever input last had focus. Each parameter
 * takes four cells: a marker label, a label showing its name, a text box or combo box, and a
 * spacing cell. The GotFocus and LostFocus handlers keep a weak reference to the active input,
 * which SetFocusedControlValue reads. For required fields, Validating handlers report empty inputs
 * through the ErrorProvider and lower IsValidated, and the panel's own Validating handler raises
 * it back to true. InitialiseDynamicControl must run before any values are read, and calling it
 * again rebuilds the whole panel.
 */
using OpenApiClientLib.Contract;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZenreVex.Application.CTP.MVP.DynamicControl
{
    internal class DynamicControlsView : IDynamicControlsView
    {
        private IApiClient _apiClient;
        private readonly TableLayoutPanel _tableLayoutPanel;
        private readonly ErrorProvider _errorProvider;
        /// <summary>
        /// Holds the text box or combo box that last got focus, without keeping it alive after the
        /// panel is cleared; it is null when no input is tracked.
        /// </summary>
        private WeakReference _currentlyFocusedControl;
        private IView _view;

        public DynamicControlsView(TableLayoutPanel flowPanel, IApiClient apiClient, ErrorProvider errorProvider, IView view)
        {
            _errorProvider = errorProvider;
            _tableLayoutPanel = flowPanel;
            _apiClient = apiClient;
            _tableLayoutPanel.Validating += _flowPanel_Validating;
            _view = view;
        }

        /// <summary>
        /// This is the only place the flag is set back to true; only the per-field Validating
        /// handlers of required inputs set it to false.
        /// </summary>
        private void _flowPanel_Validating(object sender, CancelEventArgs e)
        {
            _isValidated = true;
        }

        private bool _isValidated = true;
        /// <summary>
        /// Maps a parameter label to the value that is written into its input when the panel is
        /// built; it is looked up for every parameter without a null check.
        /// </summary>
        private Dictionary<string, string> _preFilledParameterValues;
        public bool IsValidated
        {
            get { return _isValidated; }
        }

        /// <summary>
        /// Scans the panel's direct children for a control whose Name equals ctrlName. A text box
        /// returns its Text, and a combo box returns its Text unless that is the literal "Select",
        /// which maps to empty. A match of any other control type is skipped, and an empty string
        /// is returned when nothing matches.
        /// </summary>
        public string GetControlValue(string ctrlName)
        {
            foreach (Control ctrl in _tableLayoutPanel.Controls.OfType<Control>().ToList())
            {
                if (ctrl.Name == ctrlName)
                {
                    if(ctrl is TextBox)
                    {
                        return ((TextBox)ctrl).Text;
                    }
                    if(ctrl is ComboBox)
                    {
                        string selectText = ((ComboBox)ctrl).Text;
                        if(selectText == "Select")
                        {
                            return string.Empty;
                        }
                        return selectText;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the value only while the tracked input still exists. It does nothing when no
        /// input has been tracked or when the panel was rebuilt since.
        /// </summary>
        public void SetFocusedControlValue(string value)
        {
            if (_currentlyFocusedControl != null && _currentlyFocusedControl.IsAlive)
            {
                if (_currentlyFocusedControl.Target is TextBox)
                {
                    ((TextBox) _currentlyFocusedControl.Target).Text = value;
                }
                else if (_currentlyFocusedControl.Target is ComboBox)
                {
                    var combo = (ComboBox) _currentlyFocusedControl.Target;
                    // Clears any current selection before Text is assigned, so the combo shows the
                    // given value rather than a previously selected item.
                    combo.SelectedIndex = -1;
                    combo.SelectedIndex = -1;
                    combo.Text = value;
                }

            }
        }

        /// <summary>
        /// The map must be stored before the setter runs, because the setter reads it for every
        /// parameter.
        /// </summary>
        public void InitialiseDynamicControl(IEnumerable<Parameter> dynamicControls, Dictionary<string, string> preFilledParameterValues)
        {
            _preFilledParameterValues = preFilledParameterValues;
            DynamicControls = dynamicControls;
        }

        /// <summary>
        /// Assigning this property tears down the current panel contents and lays out one block of
        /// cells per parameter in the order given.
        /// </summary>
        private IEnumerable<Parameter> DynamicControls
        {
            set
            {
                // Detaches the text box focus handlers before the controls are removed.
                foreach (var obj in _tableLayoutPanel.Controls)
                {
                    TextBox textBox = obj as TextBox;
                    if (textBox != null)
                    {
                        textBox.GotFocus -= TxtBox_GotFocus;
                        textBox.LostFocus -= TxtBox_LostFocus;
                    }
                }

                // Dropped so that SetFocusedControlValue cannot write into an input that is being
                // removed.
                _currentlyFocusedControl = null;
                _tableLayoutPanel.Controls.Clear();
                _tableLayoutPanel.ColumnCount = 0;
                _tableLayoutPanel.RowCount = 0;

                // A null or empty list leaves the panel with no controls, rows or columns.
                if (value == null || (!value.Any())) return;

                // The eight columns form two identical groups (marker, name label, input,
                // spacing), so two parameters fit on each row.
                _tableLayoutPanel.ColumnCount = 8;
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,3)); //1st
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); //Label
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); //InputBox
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 3)); //Spacing              
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 3)); //1st
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); //Label
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); //InputBox                
                _tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 3)); //Spacing                

                // The row count is half the parameter count, rounded up, with the half forced to
                // at least 1. For 5 parameters: 5/2 = 2, plus 1 for the odd one, giving 3 rows.
                // For 1 parameter: 0 becomes 1, plus 1, giving 2 rows.
                var no = value.Count() / 2;

                if (no == 0)
                {
                    no = 1;
                }

                _tableLayoutPanel.RowCount = no + (value.Count() % 2 > 0 ? 1 : 0);

                // x is the column where the next block starts (0 or 4), and y is the current row.
                var x = 0;
                var y = 0;
                foreach (var parameter in value)
                {
                    string PreFilledParameterValue = string.Empty;
                    if (_preFilledParameterValues.ContainsKey(parameter.Label))
                    { 
                        PreFilledParameterValue = _preFilledParameterValues[parameter.Label];
                    }

                    switch (parameter.ControlType)
                    {
                        case Parameter.ControlTypes.TextBox:
                            {
                                // The label serves both as the control's Name, which
                                // GetControlValue matches on, and as the visible caption.
                                var controlName = parameter.Label;

                                TextBox textBox = new TextBox();
                                textBox.Name = controlName;
                                textBox.Anchor = AnchorStyles.None;
                                textBox.Dock = DockStyle.Fill;
                                textBox.GotFocus += TxtBox_GotFocus;
                                textBox.LostFocus += TxtBox_LostFocus;

                                Label label;
                                // A required field gets a red asterisk marker and a Validating
                                // handler. An optional field gets a blank marker and no
                                // validation.
                                if (parameter.Required)
                                {
                                    label = new Label() { Text = "*", Anchor = AnchorStyles.None, AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.Red };
                                    textBox.Validating += TxtBox_Validating;
                                }
                                else
                                {
                                    label = new Label() { Text = " ", Anchor = AnchorStyles.None, AutoSize = true, Dock = DockStyle.Fill };

                                }

                                label.TextAlign = ContentAlignment.TopRight;

                                // A field labelled "ClientKey" defaults to the key of the account
                                // that matches the client context's key. A non-empty pre-filled
                                // value set below overrides it.
                                if(controlName == "ClientKey")
                                {
                                    var account = _apiClient.ClientContext.Accounts.FirstOrDefault(p => p.ClientKey == _apiClient.ClientContext.ClientKey);
                                    if(account != null)
                                    {
                                        textBox.Text = account.ClientKey;
                                    }
                                }

                                // The marker goes in column x, the caption in x+1 and the input in
                                // x+2, so x ends at 2 or 6.
                                _tableLayoutPanel.Controls.Add(label, x, y);

                                _tableLayoutPanel.Controls.Add(
                                new Label()
                                {
                                    Text = controlName,
                                    Anchor = AnchorStyles.None,                                    
                                    AutoSize = true,
                                    Dock = DockStyle.Fill
                                }, x = x + 1, y);

                                _tableLayoutPanel.Controls.Add(
                                    textBox, x = x + 1, y);

                                // ColumnCount - 2 is 6. If the input landed in column 6, the
                                // right-hand group is full and the layout moves to column 0 of the
                                // next row. Otherwise x goes from 2 to 4 to start the right-hand
                                // group. For example, the first parameter fills columns 0–2 and
                                // the second fills columns 4–6, and then y advances.
                                if (x == _tableLayoutPanel.ColumnCount - 2)
                                {
                                    y++;
                                    x = 0;
                                }
                                else
                                {
                                    x = x + 2;
                                }

                                if(!string.IsNullOrEmpty(PreFilledParameterValue))
                                {
                                    textBox.Text = PreFilledParameterValue;
                                }

                                break;
                            }

                        case Parameter.ControlTypes.DropDown:
                            {
                                // The combo is first bound to the client context's accounts.
                                // DisplayMember is the label, and ValueMember is the label with
                                // "Id" replaced by "Key", so "AccountId" becomes "AccountKey".
                                var comboBox = new ComboBox
                                {
                                    Name = parameter.Label,
                                    DataSource = _apiClient.ClientContext.Accounts,
                                    DisplayMember = parameter.Label,
                                    ValueMember = parameter.Label.Replace("Id", "Key"),                                    
                                    Dock = DockStyle.Fill
                                };
                                
                                Label label;
                                if (parameter.Required)
                                {
                                    label = new Label() { Text = "*", Anchor = AnchorStyles.None, AutoSize = true, Dock = DockStyle.Fill, ForeColor = Color.Red };
                                    comboBox.Validating += ComboBox_Validating;
                                }
                                else
                                {
                                    label = new Label() { Text = " ", Anchor = AnchorStyles.None, AutoSize = true, Dock = DockStyle.Fill };
                                }

                                label.TextAlign = ContentAlignment.TopRight;

                                comboBox.LostFocus += ComboBox_LostFocus;
                                comboBox.GotFocus += ComboBox_GotFocus;

                                _tableLayoutPanel.Controls.Add(label, x, y);

                                _tableLayoutPanel.Controls.Add(
                                new Label()
                                {
                                    Text = parameter.Label,
                                    AutoSize = true,
                                    Dock = DockStyle.Fill
                                }, x = x + 1, y);

                                _tableLayoutPanel.Controls.Add(comboBox, x = x + 1, y);

                                // Replaces the account binding with the parameter's own items once
                                // the combo is in the panel.
                                comboBox.DataSource = parameter.DataSource;

                                if (x == _tableLayoutPanel.ColumnCount - 2)
                                {
                                    y++;
                                    x = 0;
                                }
                                else
                                {
                                    x = x + 2;
                                }

                                if (!string.IsNullOrEmpty(PreFilledParameterValue))
                                {
                                    // FindString returns the first item whose text starts with the
                                    // pre-filled value, ignoring case. If no item matches, the
                                    // selection is cleared and the raw value is shown as the text.
                                    var i = comboBox.FindString(PreFilledParameterValue);
                                    if (i >= 0)
                                    {
                                        comboBox.SelectedIndex = i;
                                    }
                                    else
                                    {
                                        comboBox.SelectedIndex = -1;
                                        comboBox.SelectedIndex = -1;
                                        comboBox.Text = PreFilledParameterValue;
                                    }                                    
                                }

                                break;
                            }
                        // A check box parameter adds no controls and leaves x unchanged, so the
                        // next parameter takes its slot. Any other enum value throws.
                        case Parameter.ControlTypes.CheckBox:
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }                    
                }
            }
        }

        private void ComboBox_GotFocus(object sender, EventArgs e)
        {
            _currentlyFocusedControl = new WeakReference(sender);
        }

        /// <summary>
        /// The reference is cleared only while the form still holds focus. When focus moves to
        /// another window, the input stays tracked so SetFocusedControlValue can still fill it.
        /// This handler requires the view to be a Form.
        /// </summary>
        private void ComboBox_LostFocus(object sender, EventArgs e)
        {
            if(((Form)_view).ContainsFocus)
            {                
                _currentlyFocusedControl = null;
            }
        }

        private void TxtBox_LostFocus(object sender, EventArgs e)
        {
            if (((Form)_view).ContainsFocus)
            {                
                _currentlyFocusedControl = null;
            }
        }

        private void TxtBox_GotFocus(object sender, EventArgs e)
        {           
            _currentlyFocusedControl = new WeakReference(sender);
        }

        /// <summary>
        /// An empty Text sets the error "&lt;Name&gt; is a mandatory field" and lowers IsValidated.
        /// Otherwise it clears the error. e.Cancel is never set, so focus can still leave the
        /// field.
        /// </summary>
        private void ComboBox_Validating(object sender, CancelEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox?.Text == "")
            {
                _errorProvider.SetError(comboBox, comboBox?.Name + " is a mandatory field");
                _isValidated = false;
            }
            else
            {
                if (comboBox != null) _errorProvider.SetError(comboBox, "");
            }
        }

        /// <summary>
        /// This is the text box counterpart of ComboBox_Validating, with the same message and flag
        /// handling.
        /// </summary>
        private void TxtBox_Validating(object sender, CancelEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox?.Text == "")
            {
                _errorProvider.SetError(textBox, textBox?.Name + " is a mandatory field");
                _isValidated = false;
            }
            else
            {
                if (textBox != null) _errorProvider.SetError(textBox, "");
            }
        }
    }
}
