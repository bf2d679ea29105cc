/*
 * Describes one installable component. Its display state (selection, whether the user may change
 * it, expansion, name, description and size) raises change notifications for binding. Its file
 * settings are plain properties read by the installer's download and install steps.
 */
namespace fenvoZo.Installer.Model
{
    public class CompInfoModel: NotifyAppBase.ObservableObject
    {
        bool _IsSelected;
        public bool IsSelected
        {
            get { return _IsSelected; }
            set { Set(ref _IsSelected, value, nameof(IsSelected)); }
        }

        bool _IsExplan;
        public bool IsExplan
        {
            get { return _IsExplan; }
            set { Set(ref _IsExplan, value, nameof(IsExplan)); }
        }


        /// <summary>
        /// Defaults to true. A component set to false is locked, and Simple mode selects exactly
        /// the locked components.
        /// </summary>
        bool _IsEnableChange = true;
        public bool IsEnableChange
        {
            get { return _IsEnableChange; }
            set { Set(ref _IsEnableChange, value, nameof(IsEnableChange)); }
        }


        string _CompName;
        public string CompName
        {
            get { return _CompName; }
            set { Set(ref _CompName, value, nameof(CompName)); }
        }


        string _CompDescription;
        public string CompDescription
        {
            get { return _CompDescription; }
            set { Set(ref _CompDescription, value, nameof(CompDescription)); }
        }


        /// <summary>
        /// Only displayed. Download progress gives every file an equal share regardless of this
        /// value.
        /// </summary>
        int _SizeMB;
        public int SizeMB
        {
            get { return _SizeMB; }
            set { Set(ref _SizeMB, value, nameof(SizeMB)); }
        }

        /// <summary>
        /// 安装文件是zip压缩包，下载后是否需要解压到安装目录(使用这个)。
        /// </summary>
        public bool UnzipToInstallFolder { get; set; }

        /// <summary>
        /// 安装文件只需要复制到包文件夹即可。默认false
        /// </summary>
        public bool JustCopyToPackageFolder { get; set; }

        /// <summary>
        /// 安装文件名称
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 相对于包文件夹，目标文件目录。不准确的描述来看就是模块文件夹名称
        /// </summary>
        public string TargetFolder { get; set; }
    }
}
