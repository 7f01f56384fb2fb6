// Stand-in for the package designer (Microsoft.SqlServer.Dts.Runtime.Design and
// Microsoft.SqlServer.Dts.Design), which is a Windows host program: only the types the task's
// editor implements or asks for.
using System;
using System.Windows.Forms;
using Microsoft.SqlServer.Dts.Runtime;

namespace Microsoft.SqlServer.Dts.Runtime.Design
{
    /// <summary>
    /// A task's editor, created by the designer from the DtsTask attribute's UITypeName.
    /// </summary>
    public interface IDtsTaskUI
    {
        void Initialize(TaskHost taskHost, IServiceProvider serviceProvider);
        ContainerControl GetView();
        void New(IWin32Window parentWindow);
        void Delete(IWin32Window parentWindow);
    }
}

namespace Microsoft.SqlServer.Dts.Design
{
    /// <summary>
    /// The designer's service for a package's connections; the editor asks for it and uses none.
    /// </summary>
    public interface IDtsConnectionService
    {
    }
}
