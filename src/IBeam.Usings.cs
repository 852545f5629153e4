#region Usings
using Grasshopper2.Components;
using Grasshopper2.Data;
using Rhino.Geometry;
using GrasshopperIO;
using System.Numerics;
using System.Collections.Concurrent;
#endregion
namespace RenteTra
{
    public partial class IBeam : Component
    {
    }
}
