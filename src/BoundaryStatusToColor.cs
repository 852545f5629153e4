/*
 * Turns one boundary-status value into the vertex colour that encodes it in a TRfem mesh. Process
 * reads the enum input and lets ColourIO pick the colour. It then converts that result through an
 * Eto colour into the Grasshopper colour type written to the single output.
 */
using System;

using GrasshopperIO;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

namespace RenteTra;

/// <summary>
/// Convert a boundary status to a color for the vertices of a TRfem mesh
/// </summary>
[IoId("00000000-ca3d-766a-1149-7970129dd7d8")]
public sealed class BoundaryStatusToColor : Component
{
    public BoundaryStatusToColor() : base(new Nomen("TRfem - Convert status to color", "Conv", "TRfem", "Shared"))
    { }

    protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("boundarytocolor2", true));

    /// <summary>
    /// Used when the component is restored through an IReader rather than created fresh; it only
    /// forwards to the base class.
    /// </summary>
    public BoundaryStatusToColor(IReader reader) : base(reader)
    {
    }

    protected override void AddInputs(InputAdder inputs)
    {
        // With nothing connected, the input falls back to BS.unset, so ColourIO is asked for the
        // colour of the unset status.
        inputs.AddEnum<ColourIO.BS>("Boundary status", "Bs", "The boundary status of a mesh vertex", ColourIO.BS.unset, Access.Item);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddColour("Colour encoding the status", "C", "The mesh vertex color encoding the boundary status");
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out ColourIO.BS bs);
        var c = ColourIO.BoundaryStatusToColor(bs);
        var etoc = Grasshopper2.Extensions.ColourExtensionMethods.ToEto(c);
        access.SetItem(0, Grasshopper2.Types.Colour.Colour.FromEto(etoc));
    }
}
