using fenvoZo.Core.Helper;
using fenvoZo.Core.Model;
using fenvoZo.Installer.Installers;
using fenvoZo.Installer.Model;
using NotifyAppBase;
using System.Windows;

namespace fenvoZo.Installer
{
    public enum InstallMode
    {
        /// <summary>
        /// 简单安装只安装可以最小cibot组件
        /// </summary>
        Simple,
        /// <summary>
        /// 自定义安装可以配置组件
        /// </summary>
        Customer,
        /// <summary>
        /// 全部都安装
        /// </summary>
        Whole
    }

    /// <summary>
    /// 下载及安装步骤
    /// </summary>
    public enum StepEnum
    {
        SelectInstallMode,
        SelectFolder,
        Download,
        Install,
        Complate,
        Error

    }
}
