using System.Reflection;

namespace ZenreVex.Application.CTP.MVP.Help
{
    /// <summary>
    /// Shows the About view with the add-in assembly's version.
    /// </summary>
    public class AboutPresenter
    {
        private readonly IAboutView _view;

        public AboutPresenter(IAboutView view)
        {
            _view = view;
        }

        public void Show()
        {
            _view.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            _view.Show();
        }
    }
}
