/*
 * Exposes NotifyPropertyRelayCommandBase under another name and adds no members of its own.
 */
namespace NotifyAppBase
{
    public class ObservableObject : NotifyPropertyRelayCommandBase
    {
        public ObservableObject() : base() { }   
    }
}
