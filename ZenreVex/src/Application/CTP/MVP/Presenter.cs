using ExcelDna.Integration;
using OpenApiClientLib.Application;
using OpenApiClientLib.Contract;
using OpenApiSecurityLib.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using ZenreVex.Application.CTP.MVP.DynamicControl;
using ZenreVex.Application.CTP.ServiceModel;

namespace ZenreVex.Application.CTP.MVP
{
    /// <summary>
    /// Drives the formula builder: fills the view from SampleService's catalogue, keeps the model
    /// on the chosen endpoint, and writes the model's formula into Excel's active cell.
    /// </summary>
    public class Presenter
    {
        private readonly IView _view;
        private readonly IModel _model;
        private readonly SampleService.SampleService _sampleService;
        private readonly ILogger _logger;
        private readonly ISsoService _ssoService;
        private readonly IDynamicControlsView _dynamicControlsView;
        /// <summary>
        /// Values entered for the previous endpoints, by parameter label, so that a parameter of
        /// the same label starts with them.
        /// </summary>
        private readonly Dictionary<string, string> _parameterValues = new Dictionary<string, string>();
        private EndPoint _endPoint;

        /// <summary>
        /// ssoService may be null; when it is not, signing out closes the view.
        /// </summary>
        public Presenter(IView view, IModel model, SampleService.SampleService sampleService, ApiClient apiClient, ILogger logger, ISsoService ssoService)
        {
            _view = view;
            _model = model;
            _sampleService = sampleService;
            _logger = logger;
            _ssoService = ssoService;

            _view.BindModel(_model);
            _dynamicControlsView = _view.CreateDynamicControlsView(apiClient);
            _view.ServiceGroupSelected += View_ServiceGroupSelected;
            _view.ServiceSelected += View_ServiceSelected;
            _view.EndPointSelected += View_EndPointSelected;
            _view.ItemsMoving += View_ItemsMoving;
            _view.InsertFormula += View_InsertFormula;
            _view.ViewClosed += View_ViewClosed;
            if (_ssoService != null)
            {
                SubscribeToLogout();
            }
        }

        public void Show()
        {
            _view.ServiceGroups = _sampleService.GetServiceGroup();
            _view.Show();
        }

        private void SubscribeToLogout()
        {
            _ssoService.LogoutSuccess += SsoService_LogoutSuccess;
        }

        private void UnsubscribeFromLogout()
        {
            _ssoService.LogoutSuccess -= SsoService_LogoutSuccess;
        }

        private void SsoService_LogoutSuccess(object sender, EventArgs e)
        {
            _view.CloseForm();
        }

        private void View_ViewClosed(object sender, EventArgs e)
        {
            if (_ssoService != null)
            {
                UnsubscribeFromLogout();
            }
        }

        private void View_ServiceGroupSelected(object sender, EventArgs e)
        {
            _view.Services = _view.SelectedServiceGroup?.Services ?? new List<Service>();
        }

        private void View_ServiceSelected(object sender, EventArgs e)
        {
            _view.EndPoints = _view.SelectedService?.EndPoints ?? new List<EndPoint>();
        }

        /// <summary>
        /// Puts the endpoint's fields, field groups and description into the model and builds
        /// its parameter inputs. The fields are copied, so moving them leaves the catalogue as
        /// it is.
        /// </summary>
        private void View_EndPointSelected(object sender, EventArgs e)
        {
            var endPoint = _view.SelectedEndPoint;
            if (endPoint == null || endPoint == _endPoint)
            {
                return;
            }

            RememberParameterValues();
            _endPoint = endPoint;
            _model.EndpointType = endPoint.EndPointType;
            _model.Description = endPoint.Description;
            _model.PossibleFieldGroups = endPoint.FieldGroups?.ToList() ?? new List<string>();
            _model.Columns = new BindingList<string>(endPoint.Columns?.ToList() ?? new List<string>());
            _model.AddedColumns = new BindingList<string>();
            _dynamicControlsView.InitialiseDynamicControl(endPoint.Parameters, _parameterValues);
        }

        private void RememberParameterValues()
        {
            if (_endPoint == null)
            {
                return;
            }

            foreach (var parameter in _endPoint.Parameters)
            {
                var value = _dynamicControlsView.GetControlValue(parameter.Label);
                if (string.IsNullOrEmpty(value))
                {
                    _parameterValues.Remove(parameter.Label);
                }
                else
                {
                    _parameterValues[parameter.Label] = value;
                }
            }
        }

        /// <summary>
        /// Moves the selected items, or all of them for AddAll and RemoveAll, from one list's
        /// BindingList to the other's.
        /// </summary>
        private void View_ItemsMoving(object sender, MoveItems moveItems)
        {
            var from = moveItems.From.DataSource as BindingList<string>;
            var to = moveItems.To.DataSource as BindingList<string>;
            if (from == null || to == null)
            {
                return;
            }

            var items = moveItems.Button == ButtonType.AddAll || moveItems.Button == ButtonType.RemoveAll
                ? from.ToList()
                : moveItems.From.SelectedItems.Cast<string>().ToList();
            foreach (var item in items)
            {
                from.Remove(item);
                to.Add(item);
            }
        }

        private void View_InsertFormula(object sender, EventArgs e)
        {
            if (_endPoint == null)
            {
                _view.ShowMessage("Please select an endpoint");
                return;
            }

            _view.ValidateParameters();
            if (!_dynamicControlsView.IsValidated)
            {
                _view.ShowMessage("Please fill in the mandatory fields");
                return;
            }

            if (!_model.AddedColumns.Any())
            {
                _view.ShowMessage("Please select at least one field");
                return;
            }

            SetRequest();
            var formula = _model.GetFormula(_view.IncludeHeader);
            try
            {
                var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                var activeCell = app?.ActiveCell;
                if (activeCell == null)
                {
                    _view.ShowMessage("Please select a cell");
                    return;
                }

                activeCell.Formula = formula;
                _logger.Log(LogLevel.Information, $"Formula builder wrote {formula}");
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"Formula builder could not write {formula}", ex);
                _view.ShowMessage("The formula could not be written to the active cell, please check logs for more details");
            }
        }

        /// <summary>
        /// Sets the model's Url, and for a subscription its Arguments, from the endpoint's URL and
        /// the parameter inputs. A "{Name}" in the path takes the value of the input Name. A GET
        /// keeps the query: "Name={Name}" takes the input's value and is dropped when that is
        /// empty, and inputs named nowhere in the URL are added as "Name=value". A subscription's
        /// URL loses its query, and the inputs not used in the path become its "Name:Value"
        /// arguments.
        /// </summary>
        private void SetRequest()
        {
            var urlParts = _endPoint.CompleteUrl.Split(new[] { '?' }, 2);
            var usedNames = new HashSet<string>();
            var path = Regex.Replace(urlParts[0], @"\{([^}]*)\}", match =>
            {
                usedNames.Add(match.Groups[1].Value);
                return Uri.EscapeDataString(GetParameterValue(match.Groups[1].Value));
            });

            var otherParameters = new List<KeyValuePair<string, string>>();
            var queryParts = new List<string>();
            if (_model.EndpointType == HttpVerb.Get && urlParts.Length > 1)
            {
                foreach (var queryPart in urlParts[1].Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var placeholder = Regex.Match(queryPart, @"^([^=]*)=\{([^}]*)\}$");
                    if (!placeholder.Success)
                    {
                        queryParts.Add(queryPart);
                        continue;
                    }

                    usedNames.Add(placeholder.Groups[2].Value);
                    var value = GetParameterValue(placeholder.Groups[2].Value);
                    if (!string.IsNullOrEmpty(value))
                    {
                        queryParts.Add(placeholder.Groups[1].Value + "=" + Uri.EscapeDataString(value));
                    }
                }
            }

            foreach (var parameter in _endPoint.Parameters)
            {
                if (usedNames.Contains(parameter.Label))
                {
                    continue;
                }

                var value = _dynamicControlsView.GetControlValue(parameter.Label);
                if (!string.IsNullOrEmpty(value))
                {
                    otherParameters.Add(new KeyValuePair<string, string>(parameter.Label, value));
                }
            }

            if (_model.EndpointType == HttpVerb.Subscription)
            {
                _model.Url = path;
                _model.Arguments = string.Join(",", otherParameters.Select(p => p.Key + ":" + p.Value));
                return;
            }

            queryParts.AddRange(otherParameters.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            _model.Url = queryParts.Any() ? path + "?" + string.Join("&", queryParts) : path;
            _model.Arguments = string.Empty;
        }

        /// <summary>
        /// FieldGroups is not an input: it comes from the chosen fields, when the endpoint has
        /// field groups.
        /// </summary>
        private string GetParameterValue(string name)
        {
            if (name == "FieldGroups")
            {
                return _model.PossibleFieldGroups.Any() ? string.Join(",", _model.FieldGroups) : string.Empty;
            }

            return _dynamicControlsView.GetControlValue(name);
        }
    }
}
