/* Namespaces and a class that first-commit files import (using Ext; using GalleryRender;
 * using SmoothCurveNamespace; using PopupOverlay; using static SaveFile;) but from which they
 * use nothing: they only need to exist. */

namespace Ext
{
}

namespace GalleryRender
{
}

namespace SmoothCurveNamespace
{
}

namespace PopupOverlay
{
}

public static class SaveFile
{
}
