using System;
using Eto.Drawing;
using Grasshopper2.Framework;
using Grasshopper2.UI.Icon;
using Rhino;
using static RenteTra.Init;

namespace RenteTra
{
  public sealed class RenteTra : Plugin
  {
    public RenteTra()
    {
      RhinoApp.WriteLine($"Scoping TRfem {Version} as a G2 plugin.");
    }

    public override string Author => "Alex Example";

    public override string LicenceDescription => "commercial";

    public override string Contact => "https://vendor.example/trfem";

    public override string Website => "https://vendor.example/trfem";

    /// <summary>
    /// The property is expression-bodied, so each read loads the bitmap from an embedded resource
    /// again through Trinf.
    /// </summary>
    public override IIcon Icon => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("iconee_24", true, -1, -1));

    public override string Copyright => @"Copyright Alex Example 2021 - 2026";

    public override string LicenceAgreement => @"Please use the license component to fetch your license.";
  }
}
