/* Namespaces and a class that first-commit files import (using Ext; using GalleryRender;
 * using SmoothCurveNamespace; using PopupOverlay; using Geometry; using BsonDoc;
 * using VRSketch4.UI, .CommandLine, .ComponentTools, .Annot, .Asys, .Geom; using static SaveFile;)
 * but from which they use nothing: they only need to exist. The geometry classes themselves live
 * in VRSketch4 (VRSketch4.Geometry and its ReadAccess). */

namespace Ext { }
namespace GalleryRender { }
namespace SmoothCurveNamespace { }
namespace PopupOverlay { }
namespace Geometry { }
namespace BsonDoc { }
namespace VRSketch4.UI { }
namespace VRSketch4.CommandLine { }
namespace VRSketch4.ComponentTools { }
namespace VRSketch4.Annot { }
namespace VRSketch4.Asys { }
namespace VRSketch4.Geom { }

public static class SaveFile
{
}
