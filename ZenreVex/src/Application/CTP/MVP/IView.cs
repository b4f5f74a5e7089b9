using OpenApiClientLib.Contract;
using System;
using System.Collections.Generic;
using ZenreVex.Application.CTP.MVP.DynamicControl;
using ZenreVex.Application.CTP.ServiceModel;

namespace ZenreVex.Application.CTP.MVP
{
    /// <summary>
    /// The formula builder's window: service group, service and endpoint lists, the endpoint's
    /// parameter inputs, the available and chosen fields, and the button that writes the formula.
    /// </summary>
    public interface IView
    {
        /// <summary>
        /// Raised when another service group is chosen, and after ServiceGroups is set.
        /// </summary>
        event EventHandler ServiceGroupSelected;

        /// <summary>
        /// Raised when another service is chosen, and after Services is set.
        /// </summary>
        event EventHandler ServiceSelected;

        /// <summary>
        /// Raised when another endpoint is chosen, and after EndPoints is set.
        /// </summary>
        event EventHandler EndPointSelected;

        /// <summary>
        /// Raised by the move buttons with the lists involved.
        /// </summary>
        event EventHandler<MoveItems> ItemsMoving;

        /// <summary>
        /// Raised by the button that writes the formula into the active cell.
        /// </summary>
        event EventHandler InsertFormula;

        event EventHandler ViewClosed;

        IList<ServicesGroup> ServiceGroups { set; }

        ServicesGroup SelectedServiceGroup { get; }

        IList<Service> Services { set; }

        Service SelectedService { get; }

        IList<EndPoint> EndPoints { set; }

        EndPoint SelectedEndPoint { get; }

        /// <summary>
        /// Whether a GET formula writes a header row.
        /// </summary>
        bool IncludeHeader { get; }

        /// <summary>
        /// Shows the model's fields and description, and follows their changes.
        /// </summary>
        void BindModel(IModel model);

        /// <summary>
        /// Creates the parameter inputs inside this view.
        /// </summary>
        IDynamicControlsView CreateDynamicControlsView(IApiClient apiClient);

        /// <summary>
        /// Validates the parameter inputs; the result is the parameter view's IsValidated.
        /// </summary>
        void ValidateParameters();

        void ShowMessage(string message);

        void Show();

        void CloseForm();
    }
}
