/*
 * Rewrites the per-face material indices of a mesh using rules read in pairs from a flat integer
 * list. It outputs a modified copy of the mesh together with the new index array. Every rule is
 * checked before anything is changed. An odd list length, a conflicting rule or a source index not
 * found on the mesh stops the run with an error and no output.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using System.Collections.Generic;
using System.Linq;

namespace RenteTra;

[IoId("00000000-0b51-4977-bd5d-6435a374614a")]
public sealed class RemapMaterialIndices : Component
{
  public RemapMaterialIndices()
    : base(new Nomen("TRfem - Remap material indices", "Conv", "TRfem", "Shared", rank: Rank.Primary))
  {
  }

  protected override IIcon IconInternal => AbstractIcon.FromBitmap(Trinf.GetEmbeddedResourceAsBitmap("remapmaterialindices"));
  public RemapMaterialIndices(IReader reader) : base(reader)
  {
  }


  protected override void AddInputs(InputAdder inputs)
  {
    inputs.AddMesh("TRmesh", "TRmesh", "A TRmesh");
    inputs.AddInteger("Remapping rule", "R", "A list with an even number of entries. Each pair (a, b) of subsequent indices implies a remapping rule a->b for material indices, replacing an old material index a with a new one, b", Grasshopper2.Parameters.Access.List);
  }

  protected override void AddOutputs(OutputAdder outputs)
  {
    outputs.AddMesh("TRmesh", "TRmesh", "The remapped mesh");
    outputs.AddInteger("Inds", "I", "New resulting indices");
  }

  protected override void Process(IDataAccess a)
  {
    a.GetItem(0, out Rhino.Geometry.Mesh trmesh);
    a.GetTwig(1, out Grasshopper2.Data.Twig<int> remapping);
    // Entries are read as (old, new) pairs, so with [1, 5, 2] the index 2 would have no target.
    if (remapping.ItemCount % 2 != 0)
    {
      a.AddError("Wrong input", "We need an even number of remapping rules");
      return;
    }

    var remapDict = new Dictionary<int, int>();
    var remaps = remapping.Items.ToArray();
    var materialInds = ColourIO.GetMaterialIndices(trmesh);
    // Holds the indices that actually occur on the mesh, so that rules whose source never appears
    // can be rejected.
    var hashSet = new HashSet<int>(materialInds);

    for (int i = 0; i < remaps.Length / 2; i++)
    {
      // A repeated identical pair such as (3,7),(3,7) passes, while (3,7),(3,8) is rejected as
      // ambiguous.
      int oldIndex = remaps[2 * i];
      int newIndex = remaps[2 * i + 1];

      // Check for ambiguous rules
      if (remapDict.ContainsKey(oldIndex) && remapDict[oldIndex] != newIndex)
      {
        a.AddError("Wrong input", "Ambiguous remapping rule for source index " + oldIndex);
        return;
      }
        
      if (!hashSet.Contains(oldIndex))
      {
        a.AddError("Wrong input", "Material index " + oldIndex + " occurs as a rule but is not a material index of the input mesh");
        return;
      }

      // Populate the dictionary
      remapDict[oldIndex] = newIndex;
    }

    var newmesh = trmesh.DuplicateMesh();
    var newmaterialInds = new int[trmesh.Faces.Count];

    // Each lookup uses the face's original index, so rules do not chain: with (1,2) and (2,3), a
    // face at 1 ends at 2 and a face at 2 ends at 3.
    for (int i = 0; i < newmesh.Faces.Count; i++)
    {
      // Remap the material index. If not found, leave unchanged.
      newmaterialInds[i] = remapDict.ContainsKey(materialInds[i]) ? remapDict[materialInds[i]] : materialInds[i];
    }

    // Set the updated material indices.
    ColourIO.SetMaterialIndices(newmesh, newmaterialInds);


    a.SetItem(0, newmesh);
    a.SetTwig(1, newmaterialInds);
  }
}
