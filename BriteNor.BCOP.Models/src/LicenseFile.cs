/*
 * Parses raw license file bytes into a format, a license text and a second text section, choosing
 * FLF or BCLicense parsing from the encoding detected in the bytes. The byte constructor keeps the
 * raw bytes, which serialize as Base64 under "licenseFile", and sets the parsed values.
 * UnwrapZipArchiveAsync can be run first on an uploaded file to pull a license out of a zip.
 * ToString and PrintMembers rebuild the record-style text so that the parsed license XML is left
 * out.
 */
using BriteNor.BCOP.Models.ExtensionMethods;
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace BriteNor.BCOP.Models;

/// <summary>
/// If use the encrypted BCLicense key then:
/// The resulting data can't be read properly without parsing the marking characters.
/// </summary>
public record LicenseFile : LicenseInfo
{
    private byte[] _licenseFileContent = Array.Empty<byte>();
    private readonly string _licenseXml = "";

    /// <summary>
    /// Constructors
    /// </summary>
    /// <param name="licenseFileContents"> the contents of the encrypted license file </param>
    public LicenseFile( byte[] licenseFileContents )
    {
        // The parse runs once, here, and its results are stored. Setting content through the other
        // constructor does not reparse it.
        var outputParameters = GetLicenseTextFromContents( licenseFileContents );
        LicenseFileFormat = outputParameters.licenseFileType;
        LicenseText = outputParameters.licenseText;
        LicenseXml = outputParameters.licenseXml;
        LicenseFileContent = licenseFileContents;
    }
    public LicenseFile() { }

    [JsonIgnore]
    public byte[] LicenseFileContent { get => _licenseFileContent; private set => _licenseFileContent = value; }
    [JsonPropertyName( "licenseFile" )]
    public string Base64EncodedLicenseFile

    {
        // This is the only form of the content that JSON carries, because the byte array itself is
        // ignored. The init accessor decodes it back, so a deserialized instance regains its raw
        // bytes.
        get => Convert.ToBase64String( LicenseFileContent );
        init => LicenseFileContent = Convert.FromBase64String( value );
    }
    public LicenseFileFormat LicenseFileFormat { get; init; } = LicenseFileFormat.BCLicense;

    [JsonIgnore]
    protected string LicenseXml { get => _licenseXml; init => _licenseXml = value; }


    private static (LicenseFileFormat licenseFileType, string licenseText, string licenseXml) GetLicenseTextFromContents( byte[] fileContents )
    {
        Encoding encoding = fileContents.DetectEncoding();
        List<byte> licenseBytes = new List<byte>( fileContents.Length );
        List<byte> pdfBytes = new List<byte>();

        LicenseFileFormat licenseFormat;

        // UTF-8 detection means FLF and UTF-16 means BCLicense. Any other detected encoding
        // throws.
        if ( encoding is UTF8Encoding )
        {
            licenseFormat = LicenseFileFormat.FLF;

            // Encoding.GetEncoding(850) throws on .NET unless a code page provider is registered,
            // so this call must come first.
            LicenseInfo.RegisterLegacyCodepages();

            encoding = Encoding.GetEncoding( 850 );

            foreach ( byte b in fileContents )
            {
                // Reading stops at the first 4 or 26 byte, so trailing bytes after that mark never
                // reach the license text.
                if ( b == 4 || b == 26 )
                    break;
                licenseBytes.Add( b );
            }
        }
        else if ( encoding is UnicodeEncoding )
        {
            licenseFormat = LicenseFileFormat.BCLicense;

            long byteCount = 0;
            bool parsingPdf = false;
            foreach ( byte b in fileContents )
            {
                byteCount += 1;
                if ( b == 0xFF || b == 0xFE ) // <- don't do anything for 0xff or 0xfe
                {
                    // Marker bytes in the first two positions are skipped as part of the byte
                    // order mark. The first marker after that starts the second section, and later
                    // markers are dropped. For example, FF FE 41 00 FF FE 42 00 puts 41 00 in the
                    // license text and 42 00 in the second section.
                    if ( !parsingPdf && byteCount > 2 )
                    {
                        parsingPdf = true;
                        pdfBytes = new List<byte>( fileContents.Length - (int)byteCount + 1 );
                        byteCount = 0;
                    }
                    continue;
                }
                if ( !parsingPdf )
                    licenseBytes.Add( b );
                else
                    pdfBytes.Add( b );
            }
        }
        else
        {
            throw new ApplicationException( $"Unknown license file with encoding: {encoding}" );
        }

        // The third value is decoded from the bytes after the marker and becomes LicenseXml. It is
        // empty when no marker follows the byte order mark.
        return (licenseFormat, encoding.GetString( licenseBytes.ToArray() ), encoding.GetString( pdfBytes.ToArray() ));
    }

    internal static async Task<byte[]> UnwrapZipArchiveAsync( byte[] fileContents, CancellationToken cancellationToken )
    {
        // BCSF C2024-8638 - customer_id.zip => unwrap zip to license file BCLicense
        try
        {
            using MemoryStream stream = new( fileContents );
            using ZipArchive zipArchive = new( stream, ZipArchiveMode.Read );

            // find the zipped file name
            foreach ( string validFileExtension in new[] { ".bclicense", ".flf" } )
            {
                // The extension match is exact and case-sensitive. A .bclicense entry wins over an
                // .flf entry, and only the first match is read.
                var entries = zipArchive.Entries.Where( entry => Path.GetExtension( entry.Name ) == validFileExtension );
                if ( entries.Any() )
                {
                    var licenseStream = entries.First().Open();
                    return await licenseStream.ReadAllBytesAsync( cancellationToken );
                }
            }
        }
        catch { }
        // Input that is not a zip, or that holds no matching entry, is returned unchanged because
        // any exception is swallowed.
        return fileContents;
    }


    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append( "LicenseFile" );
        stringBuilder.Append( " { " );
        if ( this.PrintMembers( stringBuilder ) )
            stringBuilder.Append( ' ' );

        stringBuilder.Append( '}' );
        return stringBuilder.ToString();
    }

    protected override bool PrintMembers( StringBuilder builder )
    {
        if ( base.PrintMembers( builder ) )
            builder.Append( ", " );
        builder.Append( "LicenseFileContent = " );
        // Casting the array to object prints only its type name, not its bytes.
        builder.Append( (object)this.LicenseFileContent );
        builder.Append( ", Base64EncodedLicenseFile = " );
        builder.Append( (object)this.Base64EncodedLicenseFile );
        builder.Append( ", LicenseFileFormat = " );
        builder.Append( this.LicenseFileFormat.ToString() );
        return true;
    }
}
