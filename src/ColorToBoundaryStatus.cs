/*
 * Maps a vertex colour from a TRfem mesh back to its boundary status, the reverse of the
 * status-to-colour component. Process reads the optional colour input, passes it to
 * ColourIO.GetBSFromColor and writes the returned enum to the single output.
 */
using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Types.Colour;

using System;

namespace RenteTra;

/// <summary>
/// Convert a color present in a TRfem mesh at vertices, to its boundary status.
/// </summary>
[IoId("00000000-cfe9-045e-f932-34de6cccc96c")]
public sealed class ColorToBoundaryStatus : Component
{
    public ColorToBoundaryStatus() : base(new Nomen("TRfem - Convert color to status", "Conv", "TRfem", "Shared"))
    { }

    protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("colortoboundary2", true));

    public ColorToBoundaryStatus(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        // Marked optional, so the component can run without a colour connected; the status for
        // that case comes from GetBSFromColor.
        inputs.AddColour("Vertex color", "C", "A color", Access.Item, Requirement.Optional);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddEnum<ColourIO.BS>("Boundary status", "BS", "The status describing the boundary condition", Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out Colour color);
        var bs = ColourIO.GetBSFromColor(color);
        access.SetItem(0, bs);
    }
}
