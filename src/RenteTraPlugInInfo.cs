/*
 * Registers the assembly as a Grasshopper 2 plugin. The constructor passes the base class a fixed
 * identifier, a name with its description and tool rank, and a version, then writes a line to the
 * Rhino command line. The overridden properties supply the author, licensing, contact and icon
 * details.
 */
#region Namespaces

using System;

using Eto.Drawing;

using Grasshopper2;
using Grasshopper2.Components;
using Grasshopper2.Framework;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using Rhino;

using IO = System.IO;

#endregion

namespace RenteTra
{
    public sealed class RenteTraPlugInInfo : Plugin
    {
        /// <summary>
        /// The Guid is a constant literal, so every instance reports the same plugin identity.
        /// </summary>
        public RenteTraPlugInInfo()
            : base(
                    new Guid("3E72E9A4-339A-458D-B52A-10B0721A5E22"),
                    new Nomen(
                        "TRfem",
                        "A volumetric finite element heat transfer solver for Grasshopper 2 on tetrahedral meshes.",
                        rank: Rank.EsotericTools),
                    new Version("0.2.9181.2064"))
        {
            RhinoApp.WriteLine($"Scoping TRfem {Version} as a G2 plugin.");
        }

        public override string Author => "Jane Doe";

        public override string LicenceDescription => "commercial";

        public override string Contact => "https://vendor.example/trfem";

        public override string Website => "https://vendor.example/trfem";

        #region Icon

        /// <summary>
        /// Being expression-bodied, this builds a new icon from one embedded bitmap on every read.
        /// </summary>
        public override IIcon Icon => AbstractIcon.FromBitmap(new[] { Trinf.GetEmbeddedResourceAsBitmap("iconee_24") });

        #endregion Icon

        public override string Copyright => $"Copyright Jane Doe 2021 - 2026";

        public override string LicenceAgreement =>
                @"Please use the license component to fetch your license.";
    }
}
