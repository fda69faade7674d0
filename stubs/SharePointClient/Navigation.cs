// Stand-in, not the vendor's client library: the publishing navigation settings of a web, as far
// as the on-premises source reads them (whether the current navigation inherits from the parent).
namespace Microsoft.SharePoint.Client.Publishing.Navigation;

public sealed class WebNavigationSettings(ClientRuntimeContext context, Web web)
{
    public StandardNavigationSettings CurrentNavigation { get; } = new(context, web);
}

public sealed class StandardNavigationSettings : ClientObject
{
    private readonly Web _web;

    internal StandardNavigationSettings(ClientRuntimeContext context, Web web) : base(context) => _web = web;

    public StandardNavigationSource Source => _web.Locate(Site).NavigationInheritsFromParent
        ? StandardNavigationSource.InheritFromParentWeb
        : StandardNavigationSource.PortalProvider;

    internal override void Validate() => _web.Locate(Site);
}

public enum StandardNavigationSource
{
    Unknown,
    InheritFromParentWeb,
    PortalProvider,
}
