using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace FENLAVIA.Agent.Services.LiveImport.Sinks;

/// <summary>
/// AWS Signature Version 4 verification for inbound S3-API requests.
///
/// SigV4 spec:
///   https://docs.aws.amazon.com/general/latest/gr/sigv4_signing.html
///
/// Verification flow:
///
///   1. Parse the <c>Authorization</c> header — confirms scheme, access key,
///      credential scope (date / region / service), and the list of
///      <c>SignedHeaders</c>.
///
///   2. Build the canonical request string from the request method,
///      canonical URI (path), canonical query string (sorted), and the
///      canonical headers (lowercased + sorted, only those named in
///      <c>SignedHeaders</c>) plus the <c>x-amz-content-sha256</c> value.
///
///   3. Build the string-to-sign:
///        AWS4-HMAC-SHA256\n
///        {ISO8601 timestamp from x-amz-date}\n
///        {date}/{region}/{service}/aws4_request\n
///        SHA256(canonical-request)
///
///   4. Derive the signing key:
///        kDate    = HMAC("AWS4" + secret, date)
///        kRegion  = HMAC(kDate, region)
///        kService = HMAC(kRegion, service)
///        kSigning = HMAC(kService, "aws4_request")
///      And compute Signature = HMAC(kSigning, string-to-sign).
///
///   5. Compare with the signature in the <c>Authorization</c> header.
///
/// Limitations of this verifier:
///
///   - Does NOT support streaming payload signatures
///     (x-amz-content-sha256: STREAMING-AWS4-HMAC-SHA256-PAYLOAD).
///
///   - Does NOT support presigned URLs (X-Amz-Algorithm in query string).
///
///   - Does NOT support signed payload trailer headers.
/// </summary>
internal sealed class SigV4Verifier
{
    private readonly string _accessKey;
    private readonly string _secretKey;
    private readonly TimeSpan _clockSkewTolerance;

    /// <summary>
    /// Default skew tolerance is 15 minutes on either side of the local clock.
    /// </summary>
    public SigV4Verifier(string accessKey, string secretKey, TimeSpan? clockSkewTolerance = null)
    {
        _accessKey = accessKey;
        _secretKey = secretKey;
        _clockSkewTolerance = clockSkewTolerance ?? TimeSpan.FromMinutes(15);
    }

    public SigV4VerificationResult Verify(
        HttpContext context,
        byte[] bodyBytes)
    {
        var authHeader = context.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(authHeader))
            return SigV4VerificationResult.Fail("Authorization header is missing.");

        // The trailing space in the prefix is required. TryParseAuthHeader slices exactly this
        // many characters off the header.
        if (!authHeader.StartsWith("AWS4-HMAC-SHA256 ", StringComparison.Ordinal))
            return SigV4VerificationResult.Fail($"Unsupported authorization scheme: '{authHeader.Split(' ').FirstOrDefault()}'.");

        if (!TryParseAuthHeader(authHeader, out var parsed, out var parseError))
            return SigV4VerificationResult.Fail(parseError);

        // Ordinal comparison: an access key that differs only in case is rejected.
        if (!string.Equals(parsed.AccessKey, _accessKey, StringComparison.Ordinal))
            return SigV4VerificationResult.Fail("Access key mismatch.");

        var amzDate = context.Request.Headers["x-amz-date"].ToString();
        if (string.IsNullOrEmpty(amzDate))
            return SigV4VerificationResult.Fail("x-amz-date header is missing.");

        // Only the basic form is accepted, e.g. 20260521T120000Z. The raw string, not the parsed
        // value, goes into the string-to-sign, so its exact text matters.
        if (!DateTimeOffset.TryParseExact(
                amzDate,
                "yyyyMMddTHHmmssZ",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var amzDateTimeOffset))
        {
            return SigV4VerificationResult.Fail($"x-amz-date is not in expected YYYYMMDDTHHMMSSZ format: '{amzDate}'.");
        }

        var skew = DateTimeOffset.UtcNow - amzDateTimeOffset;
        // Duration makes the check symmetric: a request 16 minutes ahead fails just like one 16
        // minutes behind.
        if (skew.Duration() > _clockSkewTolerance)
        {
            return SigV4VerificationResult.Fail(
                $"Request time {amzDateTimeOffset:o} is outside the clock skew tolerance of {_clockSkewTolerance.TotalMinutes:F0} minutes.");
        }

        var contentSha256 = context.Request.Headers["x-amz-content-sha256"].ToString();
        if (string.IsNullOrEmpty(contentSha256))
            return SigV4VerificationResult.Fail("x-amz-content-sha256 header is missing.");

        // Streaming payloads are refused before hashing, since their body is chunk-signed and
        // would never equal its own SHA-256.
        if (contentSha256.Equals("STREAMING-AWS4-HMAC-SHA256-PAYLOAD", StringComparison.Ordinal) ||
            contentSha256.Equals("STREAMING-UNSIGNED-PAYLOAD-TRAILER", StringComparison.Ordinal))
        {
            return SigV4VerificationResult.Fail("Streaming SigV4 payloads are not yet supported by this S3 sink.");
        }

        // Sanity-check the X-Amz-Content-Sha256 against the actual body.
        // UNSIGNED-PAYLOAD requests are by design like "trust me" — we honour
        // that without the body check because the value literally means
        // the sender wants non-signed payload semantics.  Every other path
        // should recompute the hash and verify it matches what the client
        // declared, both for signature correctness AND for replay protection
        // (a malicious peer can't claim x-amz-content-sha256 of some other
        // body they intercepted).
        var actualBodyHash = contentSha256.Equals("UNSIGNED-PAYLOAD", StringComparison.Ordinal)
            ? "UNSIGNED-PAYLOAD"
            : HexSha256(bodyBytes);

        // The hash comparison ignores case, but the header value goes into the canonical request
        // as sent, so the client's casing is what gets signed.
        if (!contentSha256.Equals("UNSIGNED-PAYLOAD", StringComparison.Ordinal) &&
            !string.Equals(contentSha256, actualBodyHash, StringComparison.OrdinalIgnoreCase))
        {
            return SigV4VerificationResult.Fail(
                $"x-amz-content-sha256 header '{contentSha256}' does not match SHA-256 of actual body '{actualBodyHash}'.");
        }

        // Build the canonical request and the string-to-sign.
        var canonicalRequest = BuildCanonicalRequest(
            context,
            parsed.SignedHeaders,
            contentSha256);

        var canonicalRequestHash = HexSha256(Encoding.UTF8.GetBytes(canonicalRequest));
        var stringToSign = string.Join('\n', new[]
        {
            "AWS4-HMAC-SHA256",
            amzDate,
            parsed.CredentialScope,
            canonicalRequestHash
        });

        // The date, region and service come from the client's credential scope and are not checked
        // against amzDate or a configured region; any scope the client signs with is accepted.
        var signingKey = DeriveSigningKey(_secretKey, parsed.DateStamp, parsed.Region, parsed.Service);
        // Lowercase hex is required. An uppercase Signature from the client fails the fixed-time
        // comparison below.
        var expectedSignature = Convert.ToHexString(HmacSha256(signingKey, Encoding.UTF8.GetBytes(stringToSign)))
            .ToLowerInvariant();

        // FixedTimeEquals returns false at once when the lengths differ, so only equal-length
        // signatures are compared in constant time.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(parsed.Signature),
                Encoding.ASCII.GetBytes(expectedSignature)))
        {
            // For diagnostics, surface the canonical request + string-to-sign
            // so an operator can compare against what the client computed.
            return SigV4VerificationResult.Fail(
                $"Signature mismatch. Canonical request:\n{canonicalRequest}\nStringToSign:\n{stringToSign}");
        }

        return SigV4VerificationResult.Pass();
    }

    // ------------------------------------------------------------------
    // Canonical request construction
    // ------------------------------------------------------------------

    /// <summary>
    /// Build the canonical request per SigV4 §"Task 1: Create a Canonical Request".
    ///
    /// Format:
    ///   HTTPRequestMethod\n
    ///   CanonicalURI\n
    ///   CanonicalQueryString\n
    ///   CanonicalHeaders\n
    ///   SignedHeaders\n
    ///   HexEncode(SHA256(RequestPayload))
    ///
    /// Where CanonicalHeaders is the sorted, lowercased, trimmed list of
    /// headers named in SignedHeaders (each line ends with '\n'), and
    /// SignedHeaders is the same list joined with ';'.
    ///
    /// CanonicalURI uses the path AS SENT BY THE CLIENT (URI-encoded, not
    /// re-encoded by us) — this matches AWS S3's behaviour: S3 SigV4 does
    /// NOT double-encode the path the way generic SigV4 does.
    /// </summary>
    private static string BuildCanonicalRequest(
        HttpContext ctx,
        IReadOnlyList<string> signedHeaders,
        string payloadHash)
    {
        // Use the raw path from the original request URI rather than
        // PathString.Value, which has already got %-encoding decoded by
        // ASP.NET Core's parser.  SigV4 canonical request requires the
        // WIRE form — the URI-encoded path exactly as it crossed the
        // network — otherwise the locally-computed canonical request
        // mismatches the client's for any path that needs URI encoding
        // (spaces, %, +, etc.).
        var rawTarget = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget
            ?? (ctx.Request.Path + ctx.Request.QueryString);

        // Split off the query string.
        var qIndex = rawTarget.IndexOf('?');
        // Splits on the first '?' only, so a '?' inside the query stays in rawQuery.
        var rawPath = qIndex < 0 ? rawTarget : rawTarget.Substring(0, qIndex);
        var rawQuery = qIndex < 0 ? string.Empty : rawTarget.Substring(qIndex + 1);

        var canonicalUri = CanonicalUriS3(rawPath);
        // Query keys and values stay in their wire encoding, so a client that encodes differently
        // from its signer will not verify.
        var canonicalQueryString = CanonicalQueryString(rawQuery);
        // signedHeaderList is the normalised form, not the client's text. A client that signed an
        // unsorted list would still not verify, because the canonical request differs.
        var canonicalHeaders = BuildCanonicalHeaders(ctx, signedHeaders, out var signedHeaderList);

        return string.Join('\n', new[]
        {
            ctx.Request.Method,
            canonicalUri,
            canonicalQueryString,
            canonicalHeaders,
            signedHeaderList,
            payloadHash
        });
    }

    /// <summary>
    /// S3-style canonical URI: take the raw request path AS-IS
    /// (URI-encoded by the client already).  Per AWS S3 SigV4 docs, S3 does
    /// NOT normalise / re-encode the path the way generic SigV4 does — the
    /// literal URI-encoded request path is the canonical URI.
    /// </summary>
    private static string CanonicalUriS3(string rawPath)
        => string.IsNullOrEmpty(rawPath) ? "/" : rawPath;

    /// <summary>
    /// Canonicalise the query string: parse into key=value pairs (the raw
    /// strings as sent, NOT decoded — SigV4 spec requires the encoded form),
    /// sort by key then by value, and re-join with '&amp;'.
    /// </summary>
    private static string CanonicalQueryString(string rawQuery)
    {
        // With no query, the line stays empty but remains present. The canonical request still has
        // six lines.
        if (string.IsNullOrEmpty(rawQuery))
            return string.Empty;

        // Empty segments are dropped, so "a=1&&b=2" canonicalises like "a=1&b=2". A key without
        // '=' becomes "key=", e.g. "?uploads" gives "uploads=".
        var pairs = rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair =>
            {
                var eq = pair.IndexOf('=');
                var key = eq < 0 ? pair : pair.Substring(0, eq);
                var value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                return (Key: key, Value: value);
            })
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .ThenBy(p => p.Value, StringComparer.Ordinal)
            .Select(p => $"{p.Key}={p.Value}");

        return string.Join('&', pairs);
    }

    /// <summary>
    /// Build the canonical-headers block.  Per SigV4 spec:
    ///   1. Lowercase all header names.
    ///   2. Trim leading/trailing whitespace from values.
    ///   3. Sort by header name.
    ///   4. Each entry is "name:value\n".
    ///   5. Only headers named in <paramref name="signedHeaders"/> are included.
    /// Outputs the SignedHeaders string (lowercased + sorted, joined by ';')
    /// via the out parameter.  Returns the full canonical-headers block.
    /// </summary>
    private static string BuildCanonicalHeaders(
        HttpContext ctx,
        IReadOnlyList<string> signedHeaders,
        out string signedHeaderList)
    {
        // Duplicates are removed, so "host;HOST" signs once as "host".
        var normalisedSigned = signedHeaders
            .Select(h => h.Trim().ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .OrderBy(h => h, StringComparer.Ordinal)
            .ToList();

        var sb = new StringBuilder();
        foreach (var name in normalisedSigned)
        {
            string value;
            // Host comes from ctx.Request.Host, which adds a port only when the request carried
            // one. A client that signed "host:port" still needs the port present in the request.
            if (name == "host")
            {
                // The HTTP "Host" header isn't reliably exposed via
                // ctx.Request.Headers[...] in all hosting setups; ctx.Request.Host
                // is the canonical way to read it.
                value = ctx.Request.Host.ToString();
            }
            else
            {
                // A missing header gives an empty value and the line "name:\n". Multiple values
                // are joined by ToString with commas. Inner whitespace runs are not collapsed.
                value = ctx.Request.Headers[name].ToString();
            }

            value = value.Trim();
            // Every entry ends with '\n'. Joined into the request with another '\n', this gives
            // the blank line the format requires before SignedHeaders.
            sb.Append(name).Append(':').Append(value).Append('\n');
        }

        signedHeaderList = string.Join(';', normalisedSigned);
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Signing key derivation / HMAC
    // ------------------------------------------------------------------

    private static byte[] DeriveSigningKey(string secretKey, string dateStamp, string region, string service)
    {
        // The derivation order is fixed: date, region, service, then "aws4_request". Reordering it
        // changes every signature.
        var kDate = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + secretKey), Encoding.UTF8.GetBytes(dateStamp));
        var kRegion = HmacSha256(kDate, Encoding.UTF8.GetBytes(region));
        var kService = HmacSha256(kRegion, Encoding.UTF8.GetBytes(service));
        return HmacSha256(kService, Encoding.UTF8.GetBytes("aws4_request"));
    }

    private static byte[] HmacSha256(byte[] key, byte[] data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(data);
    }

    private static string HexSha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    // ------------------------------------------------------------------
    // Authorization header parsing
    // ------------------------------------------------------------------

    private sealed record ParsedAuth(
        string AccessKey,
        string DateStamp,
        string Region,
        string Service,
        string CredentialScope,
        IReadOnlyList<string> SignedHeaders,
        string Signature);

    /// <summary>
    /// Parse the AWS4-HMAC-SHA256 Authorization header.  Format:
    ///
    ///   AWS4-HMAC-SHA256 Credential=AKID/20260521/us-east-1/s3/aws4_request, SignedHeaders=host;x-amz-content-sha256;x-amz-date, Signature=hex
    /// </summary>
    private static bool TryParseAuthHeader(string header, out ParsedAuth parsed, out string error)
    {
        parsed = null!;
        error = string.Empty;

        // Strip the scheme prefix.
        var rest = header["AWS4-HMAC-SHA256 ".Length..].Trim();
        // Splitting on ',' means a comma anywhere in a field value would break that field.
        var parts = rest.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        string? credential = null, signedHeaders = null, signature = null;
        foreach (var part in parts)
        {
            // Prefix matches are case-sensitive. An unknown part is ignored, and a repeated part
            // keeps its last occurrence.
            if (part.StartsWith("Credential=", StringComparison.Ordinal))
                credential = part["Credential=".Length..];
            else if (part.StartsWith("SignedHeaders=", StringComparison.Ordinal))
                signedHeaders = part["SignedHeaders=".Length..];
            else if (part.StartsWith("Signature=", StringComparison.Ordinal))
                signature = part["Signature=".Length..];
        }

        if (credential is null)
        {
            error = "Authorization is missing Credential.";
            return false;
        }
        if (signedHeaders is null)
        {
            error = "Authorization is missing SignedHeaders.";
            return false;
        }
        if (signature is null)
        {
            error = "Authorization is missing Signature.";
            return false;
        }

        // Credential scope: AKID/YYYYMMDD/region/service/aws4_request
        var credParts = credential.Split('/');
        // The date element is not validated here. A malformed date just yields a signing key that
        // never matches.
        if (credParts.Length != 5 || credParts[4] != "aws4_request")
        {
            error = $"Credential scope is malformed: '{credential}'.";
            return false;
        }

        parsed = new ParsedAuth(
            AccessKey: credParts[0],
            DateStamp: credParts[1],
            Region: credParts[2],
            Service: credParts[3],
            CredentialScope: string.Join('/', credParts.Skip(1)),
            SignedHeaders: signedHeaders.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            Signature: signature);

        return true;
    }
}
