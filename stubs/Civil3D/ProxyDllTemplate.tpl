// A plain stand-in for the proxy template that Civil 3D keeps in its program folder; Civil 3D itself is not rebuilt.
// Each routine prints its name and the filled-in values.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        private const string FilledIn = "%SubassemblyClassName_Proxy% %XamlFileName_Proxy%.xaml %Version_Proxy%";

        public %SubassemblyClassName_Proxy%()
        {
        }

        public void Draw()
        {
            Console.WriteLine("Draw: " + FilledIn);
        }

        public void GetLogicalNames()
        {
            Console.WriteLine("GetLogicalNames: " + FilledIn);
        }

        public void GetInputParameters()
        {
            Console.WriteLine("GetInputParameters: " + FilledIn);
        }

        public void GetOutputParameters()
        {
            Console.WriteLine("GetOutputParameters: " + FilledIn);
        }
    }
}
