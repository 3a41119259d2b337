namespace Licensing;

/// <summary>The release channels a service address can be built for (see UrlBuilder).</summary>
public enum UpdateChannel { Stable, Beta, Alpha, Nightly, Preview, Canary, Development, Testing, Legacy }
