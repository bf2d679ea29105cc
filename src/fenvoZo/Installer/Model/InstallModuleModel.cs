/*
 * Holds one installer module entry for binding: a title and module value as plain properties, plus
 * IsEnable and Show flags that raise change notifications.
 */
using fenvoZo.Core.Model;

namespace fenvoZo.Installer.Model
{
    public class InstallModuleModel: NotifyAppBase.ObservableObject
    {
        public string Title { get; set; }

        public InstallModuleEnum Module { get; set; }

        bool _IsEnable;
        public bool IsEnable
        {
            get { return _IsEnable; }
            set { Set(ref _IsEnable, value, nameof(IsEnable)); }
        }

        bool _Show;
        public bool Show
        {
            get { return _Show; }
            set { Set(ref _Show, value, nameof(Show)); }
        }
    }
}
