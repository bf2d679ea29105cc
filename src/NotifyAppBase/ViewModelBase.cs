/*
 * Exposes NotifyPropertyRelayCommandBase as a view-model base with no members of its own.
 */
namespace NotifyAppBase
{
    public class ViewModelBase : NotifyPropertyRelayCommandBase
    {
        public ViewModelBase() : base() { }
    }
}
