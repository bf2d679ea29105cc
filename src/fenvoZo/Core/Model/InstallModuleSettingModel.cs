/*
 * Per-module setting. ToolBoxIds starts as an empty list, so callers can add to it without a null
 * check.
 */
using System.Collections.Generic;

namespace fenvoZo.Core.Model
{
    /// <summary>
    /// 模块设置：模块、所属工具箱及是否可用
    /// </summary>
    public class InstallModuleSettingModel
    {
        public InstallModuleEnum Module { get; set; }
        public List<string> ToolBoxIds { get; set; } = new List<string>();
        public bool Enable { get; set; }
    }
}
