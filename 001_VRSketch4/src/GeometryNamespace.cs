// The namespace `Geometry`, which ExecuteOp.cs and CircularRuler.cs import (`using Geometry;`).
// The geometry classes themselves live in VRSketch4 (VRSketch4.Geometry and its ReadAccess); this
// namespace declares nothing.
namespace Geometry
{
}
