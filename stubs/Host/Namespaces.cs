// Stand-in of two namespaces of the CAD host that the plug-in names in using directives and calls
// nothing from; each holds one empty type so that the namespace exists.
namespace Autodesk.AutoCAD.Geometry
{
    internal class Placeholder { }
}

namespace Autodesk.AutoCAD.EditorInput
{
    internal class Placeholder { }
}
