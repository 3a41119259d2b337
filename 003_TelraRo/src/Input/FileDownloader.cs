using System.IO;
using System.Net.Http;
using System.Text;
using Velopack.Sources;
using System.Security.Cryptography;
using App.Strings;
using Licensing;

namespace Input;

/// <summary>
/// Velopack's file downloader. Every URL is resolved through the update
/// origin first, and each request runs under a time limit.
/// </summary>
/// <remarks>
/// Packages are hashed while they are written. Afterwards the SHA256 is
/// checked against the signed hash manifest. A package that is not listed
/// there is deleted and the update is refused.
/// </remarks>
sealed class FileDownloader : IFileDownloader
{
    private readonly UpdateClient origin;
    private UpdateManifest hashes;
    private DateTimeOffset hashesFetched;
    /// <summary>
    /// An infinite client timeout leaves each request bounded only by its own cancellation token.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public FileDownloader( UpdateClient origin ) { this.origin = origin; }

    /// <summary>
    /// The fetched manifest hashes, cached for a minute so every file in one
    /// update check shares a single fetch. Null when no signing keys are
    /// available or the fetch or parse fails; packages are then refused.
    /// </summary>
    private async Task<UpdateManifest> hashesAsync( CancellationToken cancelToken )
    {
        // A successful fetch is reused for one minute. A null result is not cached, so the next
        // call fetches again.
        if( hashes != null && DateTimeOffset.UtcNow - hashesFetched < TimeSpan.FromMinutes( 1 ) ) return hashes;

        var keys = SigningKeys.LoadKeys();
        // Without signing keys nothing can be verified, so every package is refused.
        if( keys.Count == 0 ) return null;

        ( bool fetched, string text ) = await origin.FetchContentAsync( StringTable.StringAt434(), cancelToken, 65536 ).ConfigureAwait( false );
        // A failed fetch or a failed parse stores null, which refuses packages.
        hashes = ( fetched && text != null ) ? UpdateManifest.ParseSignedManifest( text, keys ) : null;
        hashesFetched = DateTimeOffset.UtcNow;
        return hashes;
    }

    /// <summary>
    /// Checks a downloaded package against the manifest; on a mismatch the
    /// file is deleted and the download fails.
    /// </summary>
    private async Task verifyAsync( string url, string actualHash, string filePath, CancellationToken cancelToken )
    {
        string fileName = UpdateClient.GetFileNameFromUrl( url );
        // Only files whose name ends with this suffix are checked. Every other download passes
        // unverified.
        if( fileName == null || !fileName.EndsWith( StringTable.StringAt431(), StringComparison.OrdinalIgnoreCase ) ) return;

        UpdateManifest known = await hashesAsync( cancelToken ).ConfigureAwait( false );
        if( known != null && known.MatchesEntry( fileName, actualHash ) ) return;

        // Deletion is best effort. A failure is logged, so the IOException below is still thrown.
        try
        {
            File.Delete( filePath );
        }
        catch( Exception ex )
        {
            Logger.WriteLog( string.Concat( StringTable.StringAt432(), ex.Message ) );
        }

        throw new IOException( StringTable.StringAt433() );
    }

    /// <summary>The URL the origin serves for <paramref name="url"/>.</summary>
    private async Task<string> resolveAsync( string url, CancellationToken cancelToken )
    {
        // A URL the origin cannot resolve becomes an IOException instead of a null request.
        return await origin.GetDownloadTokenAsync( url, cancelToken ).ConfigureAwait( false ) ?? throw new IOException( StringTable.StringAt435() );
    }

    public async Task<byte[]> DownloadBytes( string url, IDictionary<string,string> headers = null, double timeoutMinutes = 30 )
    {
        string resolved = await resolveAsync( url, CancellationToken.None ).ConfigureAwait( false );
        using CancellationTokenSource timeout = new( TimeSpan.FromMinutes( Math.Max( 1, timeoutMinutes ) ) );
        return await http.GetByteArrayAsync( resolved, timeout.Token ).ConfigureAwait( false );
    }

    public async Task<string> DownloadString( string url, IDictionary<string,string> headers = null, double timeoutMinutes = 30 )
    {
        byte[] bytes = await DownloadBytes( url, headers, timeoutMinutes ).ConfigureAwait( false );
        return Encoding.UTF8.GetString( bytes );
    }

    public async Task DownloadFile( string url, string targetFile, Action<int> progress, IDictionary<string,string> headers = null, double timeoutMinutes = 30, CancellationToken cancelToken = default )
    {
        string resolved = await resolveAsync( url, cancelToken ).ConfigureAwait( false );
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource( cancelToken );
        timeout.CancelAfter( TimeSpan.FromMinutes( Math.Max( 1, timeoutMinutes ) ) );
        using HttpResponseMessage response = await http.GetAsync( resolved, HttpCompletionOption.ResponseHeadersRead, timeout.Token ).ConfigureAwait( false );
        response.EnsureSuccessStatusCode();
        // A missing Content-Length gives 0, and progress is then not reported during the loop.
        long total = response.Content.Headers.ContentLength.GetValueOrDefault();
        await using Stream net = await response.Content.ReadAsStreamAsync( timeout.Token ).ConfigureAwait( false );
        string actual;
        await using( FileStream file = File.Create( targetFile ) )
        {
            using IncrementalHash hasher = IncrementalHash.CreateHash( HashAlgorithmName.SHA256 );
            byte[] buffer = new byte[81920];
            long read = 0;
            // Starting at -1 makes the first percentage, even 0, get reported.
            int lastPercent = -1;
            int n;
            while( ( n = await net.ReadAsync( buffer.AsMemory(), timeout.Token ).ConfigureAwait( false ) ) > 0 )
            {
                await file.WriteAsync( buffer.AsMemory( 0, n ), timeout.Token ).ConfigureAwait( false );
                hasher.AppendData( buffer, 0, n );
                read += n;
                if( total > 0 )
                {
                    // Long arithmetic avoids overflow. For example, 40960 of 81920 bytes gives 50.
                    int percent = ( int )( ( read * 100 ) / total );
                    if( percent != lastPercent )
                    {
                        lastPercent = percent;
                        progress( percent );
                    }
                }
            }

            // The hash is upper-case hex and covers exactly the bytes written.
            actual = Convert.ToHexString( hasher.GetHashAndReset() );
        }

        // Runs after the file stream is closed, so a rejected file can be deleted.
        await verifyAsync( url, actual, targetFile, cancelToken ).ConfigureAwait( false );
        // 100 is reported only after verification passes.
        progress( 100 );
    }
}
