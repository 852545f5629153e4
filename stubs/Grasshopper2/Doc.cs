// Stand-in for the node editor (Grasshopper 2): solutions and the phases of document objects.
namespace Grasshopper2.Doc
{
  public enum Phase { Blank, Expired, Completed }

  public interface IDocumentObject
  {
    Phase Phase { get; }
  }

  public readonly record struct SolutionId(Guid Value);

  /// <summary>One run of the document; every solution has a fresh id.</summary>
  public sealed class Solution
  {
    public SolutionId Id { get; } = new(Guid.NewGuid());
    public CancellationToken Token { get; }

    public Solution(CancellationToken token = default) => Token = token;
  }
}
