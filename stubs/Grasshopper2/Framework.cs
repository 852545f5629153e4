// Stand-in for the node editor (Grasshopper 2): the plug-in registration base class.
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

namespace Grasshopper2.Framework
{
  public abstract class Plugin(Guid id, Nomen nomen, Version version)
  {
    public Nomen Nomen { get; } = nomen;
    public Version Version { get; } = version;

    public virtual string Author => string.Empty;
    public virtual string LicenceDescription => string.Empty;
    public virtual string LicenceAgreement => string.Empty;
    public virtual string Contact => string.Empty;
    public virtual string Website => string.Empty;
    public virtual string Copyright => string.Empty;
    public virtual IIcon Icon => null;
  }
}
