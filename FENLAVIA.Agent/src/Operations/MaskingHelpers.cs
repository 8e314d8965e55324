/*
 * Produces T-SQL text that masks personal data in SQL Server tables, one column per statement.
 * GetPiiDetectionRules supplies PII type names with lower-case name fragments and a default mask.
 * BuildMaskSql turns a schema, table, column, mask type, mode and PII type into a single UPDATE.
 * BuildMaskSql does not read the rules list and matches the PII type string on its own, so type
 * names must agree exactly between the two. Identifiers go through QuoteIdentifier, and PickRandom
 * emits a CASE expression that the server evaluates per row, so fixed lists of fake values spread
 * across rows.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace FENLAVIA.Agent.Services.Operations;

/// <summary>
/// Holds no fields, so its methods keep no state between calls and can be called in any order. The
/// statements it builds rely on SQL Server functions such as NEWID, CHECKSUM, DATEADD and GETDATE,
/// and on N'' Unicode literals, so they are written for SQL Server.
/// </summary>
internal static class MaskingHelpers
{
    /// <summary>
    /// Each call builds a new list, so callers can change it freely. All patterns are lower case,
    /// and the third item names the mask used when no PII-specific replacement applies.
    /// </summary>
    internal static List<(string PiiType, string[] Patterns, string DefaultMask)> GetPiiDetectionRules()
    {
        // Seven of these types have no branch of their own in BuildMaskSql: SecurityCode,
        // Ethnicity, Religion, Password, SensitiveData, SessionToken and BiometricId. Their
        // columns get whatever generic mask type the caller passes, and with Redact that is the
        // fixed ***REDACTED*** text. For the other types, BuildMaskSql's PII branch takes
        // precedence over the mask type. So DateOfBirth, whose default here is Nullify, still gets
        // a random date unless blank mode is on. No entry defaults to Randomize.
        return
        [
            ("SSN", ["ssn", "social_security", "socialsecurity", "sin_number", "sin"], "Redact"),
            ("NationalId", ["national_id", "nationalid", "passport", "nino", "ni_number", "nin", "id_number", "idnumber"], "Redact"),
            ("TaxId", ["tax_id", "taxid", "tax_ref", "taxref", "vat_no", "vatno", "vat_number", "vatnumber", "ein", "tin", "tax_number", "taxnumber"], "Redact"),
            ("MedicalRecord", ["medical_record", "medicalrecord", "mrn", "patient_id", "patientid", "patient_number", "health_id", "healthid", "health_number"], "Redact"),
            ("Email", ["email", "e_mail", "emailaddress", "email_address"], "Partial"),
            ("Phone", ["phone", "mobile", "cell", "telephone", "fax", "phonenumber", "phone_number", "mobile_number"], "Partial"),
            ("Address", ["address", "street", "postcode", "zipcode", "zip_code", "post_code", "city", "suburb", "county", "state"], "Redact"),
            ("Location", ["latitude", "longitude", "geo_lat", "geo_lon", "geolocation", "coordinates", "gps_lat", "gps_lon", "latlng"], "Redact"),
            ("CreditCard", ["credit_card", "creditcard", "card_number", "cardnumber", "card_no", "cardno"], "Redact"),
            ("SecurityCode", ["cvv", "cvc", "cvv2", "security_code", "securitycode", "card_security", "csc"], "Redact"),
            ("BankAccount", ["bank_account", "bankaccount", "account_number", "accountnumber", "iban", "bsb", "swift", "routing_number", "routingnumber", "sort_code", "sortcode"], "Redact"),
            ("Name", ["firstname", "first_name", "lastname", "last_name", "fullname", "full_name", "surname", "forename", "legal_name", "display_name"], "Partial"),
            ("DateOfBirth", ["dob", "date_of_birth", "dateofbirth", "birth_date", "birthdate", "born_on"], "Nullify"),
            ("MaidenName", ["maiden_name", "maidenname", "mothers_maiden", "birth_surname", "previous_surname"], "Partial"),
            ("PlaceOfBirth", ["place_of_birth", "birth_place", "birthplace", "country_of_birth", "born_in"], "Redact"),
            ("Gender", ["gender", "sex", "biological_sex"], "Redact"),
            ("Ethnicity", ["ethnicity", "race", "ethnic_group", "ethnic_origin"], "Redact"),
            ("MaritalStatus", ["marital_status", "maritalstatus", "civil_status", "civil_partnership"], "Redact"),
            ("Religion", ["religion", "faith", "religious_belief", "denomination"], "Redact"),
            ("IPAddress", ["ip_address", "ipaddress", "ip_addr", "ipaddr", "client_ip", "remote_addr"], "Redact"),
            ("Username", ["username", "user_name", "login", "login_name", "loginname", "login_id", "loginid", "logon", "user_login"], "Partial"),
            ("Password", ["password", "passwd", "pin", "pin_code", "pincode", "passphrase"], "Redact"),
            ("SensitiveData", ["hash", "secret_key", "secretkey", "secret", "salt", "private_key", "privatekey", "encryption_key", "encryptionkey"], "Redact"),
            ("SessionToken", ["session_token", "sessiontoken", "auth_token", "authtoken", "access_token", "accesstoken", "api_token", "apitoken", "bearer_token", "refresh_token"], "Redact"),
            ("VehicleRegistration", ["vehicle_reg", "vehiclereg", "vehicle_registration", "license_plate", "licenseplate", "number_plate", "numberplate", "reg_number", "reg_plate"], "Redact"),
            ("BiometricId", ["biometric", "fingerprint", "retinal", "iris_scan", "face_id", "faceid", "face_scan", "voiceprint"], "Redact"),
        ];
    }

    /// <summary>
    /// Returns one UPDATE statement for a single column. Most branches skip NULLs, and string
    /// branches also skip empty values, so those rows keep their state and the row count shows only
    /// real masking.
    /// </summary>
    internal static string BuildMaskSql(string schema, string table, string column, string maskType,
                                         string dataMaskingMode = "replace", string piiType = "")
    {
        // Schema, table and column are the only caller-supplied parts placed in the SQL. Quoting
        // is what keeps them from being read as SQL text.
        var quotedSchema = QuoteIdentifier(schema);
        // Schema and table are quoted separately and then joined with a dot, so a dot inside
        // either name stays part of that name instead of acting as a separator. Every branch below
        // ends in a WHERE on the quoted column. Branches with LEN(CAST(... AS NVARCHAR(MAX))) > 0
        // also skip empty strings, and since LEN ignores trailing spaces, all-space values too.
        // Name, MaidenName, DateOfBirth, Gender, MaritalStatus, Nullify and Randomize test only
        // for NULL, so they overwrite empty values as well. Partial keeps the first two
        // characters, so Jonathan becomes Jo****.
        var quotedTable = QuoteIdentifier(table);
        // Most random parts below follow one pattern: ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % n +
        // base, with a fresh NEWID for each part of each row. For example, % 900 + 100 yields 100
        // to 999. The CreditCard groups use % 10000 with no base, so a draw of 42 is padded by
        // RIGHT(N'0000' + '42', 4) to 0042. For DateOfBirth, the modulo is one more than the day
        // count from 1940-01-01 to exactly 18 years before today, so the date falls in that span,
        // both ends included.
        var quotedColumn = QuoteIdentifier(column);

        // Blank mode wins over every PII type and mask type. The match ignores case and
        // surrounding spaces. A null mode falls through to replacement.
        if (string.Equals(dataMaskingMode?.Trim(), "blank", StringComparison.OrdinalIgnoreCase))
            return $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = NULL WHERE {quotedColumn} IS NOT NULL";

        // The PII type names match exactly, including case. Any other value, including the empty
        // default, falls back to the generic mask type below.
        return piiType switch
        {
            "Name" or "MaidenName" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                PickRandom("N'James'", "N'Mary'", "N'John'", "N'Patricia'", "N'Robert'",
                           "N'Jennifer'", "N'Michael'", "N'Linda'", "N'William'", "N'Barbara'",
                           "N'David'", "N'Susan'", "N'Richard'", "N'Jessica'", "N'Joseph'",
                           "N'Sarah'", "N'Thomas'", "N'Karen'", "N'Charles'", "N'Lisa'") +
                $" WHERE {quotedColumn} IS NOT NULL",

            "Email" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                PickRandom("N'james.smith'", "N'mary.jones'", "N'john.doe'", "N'sarah.taylor'",
                           "N'robert.brown'", "N'jennifer.davis'", "N'michael.wilson'", "N'linda.moore'",
                           "N'william.harris'", "N'barbara.martin'") +
                $" + N'@' + " + PickRandom("N'example.com'", "N'test.example'", "N'sample.net'",
                           "N'demo.org'", "N'placeholder.io'") +
                $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "Phone" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                       $"N'(555) '" +
                       $" + RIGHT(N'000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 900 + 100 AS NVARCHAR(3)), 3)" +
                       $" + N'-' + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9000 + 1000 AS NVARCHAR(4)), 4)" +
                       $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "SSN" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                     $" CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 100 + 900 AS NVARCHAR(3)) + N'-'" +
                     $" + RIGHT(N'00' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90 + 10 AS NVARCHAR(2)), 2) + N'-'" +
                     $" + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9000 + 1000 AS NVARCHAR(4)), 4)" +
                     $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "CreditCard" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'4111-'" +
                           $" + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 10000 AS NVARCHAR(4)), 4) + N'-'" +
                           $" + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 10000 AS NVARCHAR(4)), 4) + N'-'" +
                           $" + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 10000 AS NVARCHAR(4)), 4)" +
                           $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "DateOfBirth" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                            $" CAST(DATEADD(day, ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % (DATEDIFF(day, '1940-01-01', DATEADD(year, -18, GETDATE())) + 1), '1940-01-01') AS DATE)" +
                            $" WHERE {quotedColumn} IS NOT NULL",

            "IPAddress" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'192.0.2.'" +
                          $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 254 + 1 AS NVARCHAR(3))" +
                          $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "Address" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                        $" CASE (ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 4)" +
                        $" WHEN 0 THEN CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9900 + 100 AS NVARCHAR(4)) + N' '" +
                        $"  + {PickRandom("N'Maple'", "N'Oak'", "N'Pine'", "N'Elm'", "N'Cedar'", "N'Birch'", "N'Walnut'", "N'Ash'", "N'Sunset'", "N'Washington'")}" +
                        $"  + N' '  + {PickRandom("N'Street'", "N'Avenue'", "N'Boulevard'", "N'Drive'", "N'Way'")}" +
                        $" WHEN 1 THEN CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 400 + 1 AS NVARCHAR(4)) + N' '" +
                        $"  + {PickRandom("N'Eucalyptus'", "N'Wattle'", "N'Banksia'", "N'Acacia'", "N'Grevillea'", "N'Boronia'", "N'Kangaroo'", "N'Murray'", "N'Hunter'", "N'Darling'")}" +
                        $"  + N' '  + {PickRandom("N'Street'", "N'Road'", "N'Avenue'", "N'Crescent'", "N'Close'")}" +
                        $" WHEN 2 THEN CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 199 + 1 AS NVARCHAR(3)) + N' '" +
                        $"  + {PickRandom("N'Rue de la Paix'", "N'Avenue Montaigne'", "N'Boulevard Saint-Germain'", "N'Rue du Faubourg'", "N'Avenue Victor Hugo'", "N'Rue de Rivoli'", "N'Boulevard Haussmann'", "N'Impasse des Lilas'")}" +
                        $" ELSE {PickRandom("N'Hauptstraße'", "N'Gartenweg'", "N'Bahnhofstraße'", "N'Kirchgasse'", "N'Waldweg'", "N'Schillerstraße'", "N'Goethestraße'", "N'Lindenallee'")}" +
                        $"  + N' ' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 199 + 1 AS NVARCHAR(3))" +
                        $" END" +
                        $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "NationalId" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                           $" RIGHT(N'00' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 89 + 10 AS NVARCHAR(2)), 2) + N'-'" +
                           $" + RIGHT(N'000000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 900000 + 100000 AS NVARCHAR(6)), 6) + N'-'" +
                           $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9 + 1 AS NVARCHAR(1))" +
                           $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "TaxId" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                      $" RIGHT(N'00' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 89 + 10 AS NVARCHAR(2)), 2) + N'-'" +
                      $" + RIGHT(N'0000000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9000000 + 1000000 AS NVARCHAR(7)), 7)" +
                      $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "MedicalRecord" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'MRN-'" +
                              $" + RIGHT(N'00000000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90000000 + 10000000 AS NVARCHAR(8)), 8)" +
                              $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "BankAccount" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'GB'" +
                            $" + RIGHT(N'00' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 89 + 10 AS NVARCHAR(2)), 2)" +
                            $" + N'TEST'" +
                            $" + RIGHT(N'00000000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90000000 + 10000000 AS NVARCHAR(8)), 8)" +
                            $" + RIGHT(N'0000' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 10000 AS NVARCHAR(4)), 4)" +
                            $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "Username" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'user_'" +
                         $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90000000 + 10000000 AS NVARCHAR(8))" +
                         $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "VehicleRegistration" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                                    PickRandom("N'AB'", "N'BC'", "N'CD'", "N'DE'", "N'EF'", "N'FG'",
                                               "N'GH'", "N'HJ'", "N'JK'", "N'KL'", "N'LM'", "N'MN'",
                                               "N'NO'", "N'OP'", "N'PQ'", "N'QR'", "N'RS'", "N'ST'",
                                               "N'TU'", "N'UV'", "N'VW'", "N'WX'", "N'XY'", "N'YZ'",
                                               "N'AZ'", "N'BX'") +
                                    $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 9000 + 1000 AS NVARCHAR(4))" +
                                    $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            "Gender" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                       PickRandom("N'Male'", "N'Female'", "N'Non-binary'", "N'Prefer not to say'") +
                       $" WHERE {quotedColumn} IS NOT NULL",

            "MaritalStatus" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                              PickRandom("N'Single'", "N'Married'", "N'Divorced'", "N'Widowed'") +
                              $" WHERE {quotedColumn} IS NOT NULL",

            "PlaceOfBirth" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = " +
                             PickRandom("N'London'", "N'Manchester'", "N'Birmingham'", "N'Leeds'", "N'Glasgow'",
                                        "N'Bristol'", "N'Liverpool'", "N'Edinburgh'", "N'Cardiff'", "N'Belfast'") +
                             $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            // A latitude or longitude column takes one coordinate, which a numeric column also
            // converts; only a combined column (geolocation, coordinates, latlng) takes the pair.
            "Location" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} =" +
                         $" CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90 + 10 AS NVARCHAR(2)) + N'.'" +
                         $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 900000 + 100000 AS NVARCHAR(6))" +
                         (new[] { "geolocation", "coordinates", "latlng" }.Any(p => column.Contains(p, StringComparison.OrdinalIgnoreCase))
                             ? $" + N',' + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 90 + 10 AS NVARCHAR(2)) + N'.'" +
                               $" + CAST(ABS(CAST(CHECKSUM(NEWID()) AS BIGINT)) % 900000 + 100000 AS NVARCHAR(6))"
                             : "") +
                         $" WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",

            _ => maskType switch
            {
                "Partial" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = LEFT(CAST({quotedColumn} AS NVARCHAR(MAX)), 2) + N'****' WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0",
                "Nullify" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = NULL WHERE {quotedColumn} IS NOT NULL",
                "Randomize" => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = CAST(NEWID() AS NVARCHAR(36)) WHERE {quotedColumn} IS NOT NULL",
                _ => $"UPDATE {quotedSchema}.{quotedTable} SET {quotedColumn} = N'***REDACTED***' WHERE {quotedColumn} IS NOT NULL AND LEN(CAST({quotedColumn} AS NVARCHAR(MAX))) > 0"
            }
        };
    }

    /// <summary>
    /// Wraps the name in brackets and doubles any closing bracket inside it, so "a]b" becomes
    /// "[a]]b]".
    /// </summary>
    internal static string QuoteIdentifier(string identifier)
    {
        // A new builder is made for each call and disposed when the method returns. Quoting needs
        // no connection, so none is opened. Its default prefix and suffix are square brackets,
        // which is SQL Server's identifier quoting.
        using var builder = new SqlCommandBuilder();
        // The quoted name is pasted straight into the statement text, so doubling a closing
        // bracket is what keeps any name, however odd, inside one identifier.
        return builder.QuoteIdentifier(identifier);
    }

    /// <summary>
    /// Builds a T-SQL CASE that picks one of the given literals per row, because NEWID is evaluated
    /// row by row. The literals are pasted in verbatim, so each must already be a valid SQL
    /// expression, such as N'Oak'. With four literals the CASE has WHEN 0, 1 and 2, and the fourth
    /// sits in ELSE, so every remainder maps to a value.
    /// </summary>
    internal static string PickRandom(params string[] literals)
    {
        // An empty list would give a modulo by zero and a CASE with no branches, so it is refused
        // here.
        if (literals.Length == 0)
            throw new ArgumentException("At least one literal is required.", nameof(literals));

        // CHECKSUM returns INT, and ABS of the smallest INT overflows, so the value is widened to
        // BIGINT first. That keeps the remainder non-negative for every row.
        var checksum = "ABS(CAST(CHECKSUM(NEWID()) AS BIGINT))";
        // The parentheses make the remainder a single operand of the simple CASE. For example,
        // with the ten Email user names, a CHECKSUM of -2147483648 widens to BIGINT and ABS gives
        // 2147483648. That value % 10 is 8, which selects the ninth literal, N'william.harris'.
        var modulo = $"({checksum} % {literals.Length})";
        // The CASE text is built once here in C#. The randomness happens on the server, so the
        // same returned string yields different values on different rows.
        var sb = new System.Text.StringBuilder();
        // The outer parentheses let the CASE be joined with + inside a larger expression. The
        // Email branch joins two PickRandom results with N'@'. In the Address branch, each
        // PickRandom sits inside an outer CASE whose own NEWID draw, taken % 4, picks one of four
        // street formats per row.
        sb.Append("(CASE ").Append(modulo);
        // Stops one short of the last literal, so that literal lands in ELSE. With the five Email
        // domains this writes WHEN 0 to WHEN 3, and N'placeholder.io' becomes the ELSE value for
        // remainder 4.
        for (var i = 0; i < literals.Length - 1; i++)
            sb.Append(" WHEN ").Append(i).Append(" THEN ").Append(literals[i]);
        // The remainder is always between 0 and n - 1, so every row reaches either a WHEN or this
        // ELSE. The CASE therefore never yields NULL, and a masked column that was not NULL stays
        // not NULL.
        sb.Append(" ELSE ").Append(literals[literals.Length - 1]).Append(" END)");
        // The result is an expression, not a statement. BuildMaskSql concatenates it into SET
        // clauses, either alone or joined with other pieces such as numeric suffixes.
        return sb.ToString();
    }
}
