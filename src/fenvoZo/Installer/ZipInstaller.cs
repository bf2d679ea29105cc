/*
 * Abstract base for installers implementing IInstaller. Subclasses supply the application name,
 * version, home folder, package and version file names, temp folder, and whether to copy files
 * into the install package.
 */
using fenvoZo.Core;
using System;
using System.Windows;

namespace fenvoZo.Installer
{
    abstract class ZipInstaller : IInstaller
    {
        protected abstract string AppName { get; }
        protected abstract string Version { get; }

        // 待安装文件的保存路径
        protected abstract string Home { get; }
        // 安装包的名称，应用包可能是zip，扩可执行文件.exe
        protected abstract string PackageName { get;  }

        //应用程序的名称，如果是zip文件，则是压缩包的名称，如果是exe文件，则是exe执行的名称
        public abstract string AppFileName { get; }

        // 应用程序的版本文件名
        protected abstract string VersionFileName { get; }

        // 应用程序的临时文件夹
        protected abstract string TempFolderPath { get; }

        //安装时，是否从临时文件夹的解压目录拷贝文件到安装包目录中
        protected abstract bool CopyToInstallPackage { get; }


        /// <summary>
        /// The body is empty, so a subclass that does not override Run does nothing when it runs.
        /// </summary>
        public virtual void Run()
        {
        }
    }
}
