using Microsoft.VisualBasic.ApplicationServices;

namespace My
{
    /// <summary>
    /// The engine assembly's own title and version, as Visual Basic's My.Application gives them.
    /// </summary>
    internal static class MyProject
    {
        private static readonly MyApplication m_Application = new MyApplication();

        internal static MyApplication Application
        {
            get { return m_Application; }
        }

        internal sealed class MyApplication
        {
            private readonly AssemblyInfo m_Info = new AssemblyInfo(typeof(MyProject).Assembly);

            public AssemblyInfo Info
            {
                get { return m_Info; }
            }
        }
    }
}
