namespace CalvoRa.ViewModels
{
    /// <summary>
    /// A view model that wants to know when <see cref="MainViewModel.ChangeView"/> hides or shows
    /// its view.
    /// </summary>
    public interface IViewTransitionHandler
    {
        void BeforeViewHidden();
        void BeforeViewShown();
    }
}
