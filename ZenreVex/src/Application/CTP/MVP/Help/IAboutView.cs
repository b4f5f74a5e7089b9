namespace ZenreVex.Application.CTP.MVP.Help
{
    /// <summary>
    /// The About dialog (ribbon button "About").
    /// </summary>
    public interface IAboutView
    {
        /// <summary>
        /// The add-in's version as shown in the dialog.
        /// </summary>
        string Version { set; }

        void Show();
    }
}
