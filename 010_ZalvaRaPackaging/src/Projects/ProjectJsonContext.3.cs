/*
 * Describes to System.Text.Json how to read and write IssuedPackage and how to obtain the type
 * metadata for PackagerProject. IssuedPackagePropInit builds twelve property descriptors, each
 * with a typed getter, setter, JSON name and required/nullability flags; the library uses them to
 * bind incoming keys when reading. IssuedPackageSerializeHandler writes an IssuedPackage straight
 * to a Utf8JsonWriter in a fixed key order, for when the library takes the direct writing path
 * instead of walking the descriptors. PackagerProject caches the type info it gets from Options,
 * and Create_PackagerProject assembles PackagerProject metadata for a given options instance. Key
 * names in the descriptors and in the handler must stay in step, or reading and writing disagree.
 */
namespace ZalvaRa.Packaging.Projects;

internal sealed partial class ProjectJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns the descriptors in declaration order, and that order is the key order when writing
    /// goes through the descriptors. Slot N is filled from infoN, so an inserted property means
    /// renumbering every later slot and growing the array together.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] IssuedPackagePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled in below; a slot left null would
        // hand the library an incomplete property list.
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

        // The first JSON key, issuedAt, is read and written as DateTimeOffset with the default
        // converter, because Converter is null. GetProperty in the attribute factory asks for the
        // exact property type, so it returns null if the property's type ever stops matching.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            // Each getter and setter casts the untyped object to IssuedPackage, so it throws
            // InvalidCastException for any other type. The trailing ! on value only silences
            // nullable warnings and does nothing at run time.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).IssuedAt,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).IssuedAt = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IssuedAt",
            JsonPropertyName = "issuedAt",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("IssuedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
        };

        // CreatePropertyInfo ties the descriptor to these options, so naming and converter lookup
        // come from the options passed in, not from a fixed setting.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info0);
        // Required means reading an object with no issuedAt key throws JsonException, rather than
        // leaving the default DateTimeOffset in place.
        properties[0].IsRequired = true;

        // NumberHandling null here means the options' number handling applies, so by default
        // serial must be a JSON number such as 42, not the string "42".
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).Serial,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).Serial = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Serial",
            JsonPropertyName = "serial",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("Serial", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int64>(options, info1);
        // Serial is required too, so a missing serial is an error rather than a silent 0.
        properties[1].IsRequired = true;

        // DeviceId is a Guid and travels as a JSON string; an unparseable string makes reading
        // fail.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeviceId,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeviceId = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeviceId",
            JsonPropertyName = "deviceId",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info2);
        // Required like the fields above; a zero Guid in the JSON still passes, because only
        // presence is checked.
        properties[2].IsRequired = true;

        // DeviceName is the first of several string properties that are required and also flagged
        // non-nullable.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeviceName,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeviceName = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeviceName",
            JsonPropertyName = "deviceName",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("DeviceName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info3);
        // Required only checks that the deviceName key is present, so the key alone satisfies it
        // even when its value is JSON null.
        properties[3].IsRequired = true;
        // With both flags false, a null DeviceName is rejected on write and a JSON null is
        // rejected on read, but only when the options respect nullable annotations; otherwise
        // these flags change nothing.
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // PublicKeyFingerprint follows the same required, non-nullable pattern as DeviceName.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).PublicKeyFingerprint,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).PublicKeyFingerprint = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PublicKeyFingerprint",
            JsonPropertyName = "publicKeyFingerprint",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("PublicKeyFingerprint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info4);
        // Missing publicKeyFingerprint throws on read; the string's contents are not checked here.
        properties[4].IsRequired = true;
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        // Jti uses the same rules; its JSON key is the lower-case jti.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).Jti,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).Jti = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Jti",
            JsonPropertyName = "jti",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("Jti", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info5);
        properties[5].IsRequired = true;
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;

        // SigningKid, like the rest, is bound by the exact JSON name signingKid, so a differently
        // cased key only matches if the options allow case-insensitive names.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).SigningKid,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).SigningKid = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SigningKid",
            JsonPropertyName = "signingKid",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("SigningKid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);
        properties[6].IsRequired = true;
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        // DeployKid is the last of the required, non-nullable string keys that come before
        // expiresAt.
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeployKid,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).DeployKid = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DeployKid",
            JsonPropertyName = "deployKid",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("DeployKid", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info7);
        properties[7].IsRequired = true;
        properties[7].IsGetNullable = false;
        properties[7].IsSetNullable = false;

        // ExpiresAt is the only nullable value type here. The setter's cast just restates the type
        // the setter already receives.
        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).ExpiresAt,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).ExpiresAt = (global::System.Nullable<global::System.DateTimeOffset>)value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ExpiresAt",
            JsonPropertyName = "expiresAt",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("ExpiresAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), global::System.Array.Empty<global::System.Type>(), null),
        };

        // This has no IsRequired and no nullability flags, so a missing expiresAt leaves the
        // property as the object already holds it, and an explicit null sets it to null.
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info8);

        // OutputFolder goes back to the required, non-nullable string pattern.
        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).OutputFolder,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).OutputFolder = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OutputFolder",
            JsonPropertyName = "outputFolder",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("OutputFolder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info9);
        // A document without outputFolder fails to read even if every other key is present.
        properties[9].IsRequired = true;
        properties[9].IsGetNullable = false;
        properties[9].IsSetNullable = false;

        // MsiSha256 is the first of two optional strings that close the list.
        var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).MsiSha256,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).MsiSha256 = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MsiSha256",
            JsonPropertyName = "msiSha256",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("MsiSha256", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        // Neither required nor flagged, so msiSha256 may be missing or null on read, and a null
        // value is accepted on write under any options.
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info10);

        // MsiSigner has the same optional rules as MsiSha256, and it takes the last slot, index
        // 11.
        var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage),
            Converter = null,
            Getter = static obj => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).MsiSigner,
            Setter = static (obj, value) => ((global::ZalvaRa.Packaging.Projects.IssuedPackage)obj).MsiSigner = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MsiSigner",
            JsonPropertyName = "msiSigner",

            AttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.IssuedPackage).GetProperty("MsiSigner", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
        };

        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info11);

        // The caller gets the filled array; every index 0 to 11 has been assigned by this point.
        return properties;
    }

    /// <summary>
    /// Writes keys in a fixed order: issuedAt, serial and deviceId first, then the strings and
    /// expiresAt in declaration order. It does not consult the descriptors above, so changes there
    /// have to be repeated here.
    /// </summary>
    private void IssuedPackageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Packaging.Projects.IssuedPackage? value)
    {
        // A null reference becomes the JSON literal null rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Keys are written with the PropName_ names, which must spell the same JSON names the
        // descriptors declare, or a written document would not read back.
        writer.WriteStartObject();

        // The three value-type properties are always written, with no null check. For example,
        // IssuedAt becomes an ISO 8601 string with its offset, and Serial 7 becomes the bare
        // number 7.
        writer.WriteString(PropName_issuedAt, value.IssuedAt);
        writer.WriteNumber(PropName_serial, value.Serial);
        // The Guid is written as a 36-character hyphenated string, which is the form the Guid
        // descriptor reads back.
        writer.WriteString(PropName_deviceId, value.DeviceId);
        {
            // Each string goes in its own block so that __v can be reused. A null string is left
            // out entirely rather than written as JSON null.
            var __v = value.DeviceName;
            // This skip holds for required properties as well, so a null DeviceName yields an
            // object with no deviceName key.
            if (__v != null)
            {
                writer.WriteString(PropName_deviceName, __v);
            }
        }
        {
            var __v = value.PublicKeyFingerprint;
            if (__v != null)
            {
                writer.WriteString(PropName_publicKeyFingerprint, __v);
            }
        }
        {
            var __v = value.Jti;
            if (__v != null)
            {
                writer.WriteString(PropName_jti, __v);
            }
        }
        {
            var __v = value.SigningKid;
            if (__v != null)
            {
                writer.WriteString(PropName_signingKid, __v);
            }
        }
        {
            var __v = value.DeployKid;
            if (__v != null)
            {
                writer.WriteString(PropName_deployKid, __v);
            }
        }
        {
            // ExpiresAt is copied as a nullable value; when it has no value, the expiresAt key is
            // left out, just as with the strings.
            var __v = value.ExpiresAt;
            if (__v != null)
            {
                // The name is written first because the value goes through a separate serializer
                // call, which writes only a value at the writer's current position.
                writer.WritePropertyName(PropName_expiresAt);
                // The value is delegated to the NullableDateTimeOffset type info, not written with
                // WriteString, so the options' handling for that type decides the output form.
                global::System.Text.Json.JsonSerializer.Serialize(writer, __v, NullableDateTimeOffset);
            }
        }
        {
            // OutputFolder, MsiSha256 and MsiSigner follow the same rule: written when non-null,
            // omitted when null.
            var __v = value.OutputFolder;
            if (__v != null)
            {
                writer.WriteString(PropName_outputFolder, __v);
            }
        }
        {
            var __v = value.MsiSha256;
            if (__v != null)
            {
                writer.WriteString(PropName_msiSha256, __v);
            }
        }
        {
            var __v = value.MsiSigner;
            if (__v != null)
            {
                writer.WriteString(PropName_msiSigner, __v);
            }
        }

        // Closes the object opened by WriteStartObject; the early return for null skips both
        // calls, so they stay paired.
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first read fetches the type info from Options and keeps it in _PackagerProject; later
    /// reads return the stored instance. Concurrent first reads may each call GetTypeInfo, and
    /// whichever assignment lands last is the one kept.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PackagerProject> PackagerProject
    {
        // The cast assumes Options returns JsonTypeInfo<PackagerProject> for that type; any other
        // result throws InvalidCastException.
        get => _PackagerProject ?? (_PackagerProject = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PackagerProject>)Options.GetTypeInfo(typeof(global::ZalvaRa.Packaging.Projects.PackagerProject)));
    }

    /// <summary>
    /// Builds PackagerProject metadata for the given options. A runtime custom converter for the
    /// type takes precedence; otherwise object metadata is assembled from PackagerProjectPropInit
    /// and PackagerProjectSerializeHandler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PackagerProject> Create_PackagerProject(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options carry a custom converter for PackagerProject, that converter's type
        // info is used as is, and no object metadata is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Packaging.Projects.PackagerProject>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Packaging.Projects.PackagerProject> jsonTypeInfo))
        {
            // Only the parameterless constructor is described, with no constructor parameters, so
            // reading creates an empty PackagerProject and then assigns properties one by one.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Packaging.Projects.PackagerProject>
            {
                // Each object the library reads starts from new PackagerProject(); the
                // property-initializer lambda captures options and ignores its own argument, so
                // the descriptors come from the same options as this call.
                ObjectCreator = static () => new global::ZalvaRa.Packaging.Projects.PackagerProject(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PackagerProjectPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Packaging.Projects.PackagerProject).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = PackagerProjectSerializeHandler
            };

            // CreateObjectInfo combines the creator, lazy property initializer and direct write
            // handler into one type info bound to these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // Null number handling defers to the options, so PackagerProject adds no
            // number-handling rule of its own.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches, the custom-converter one included, mark this context as the resolver the
        // type info came from.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives the type info; the PackagerProject property above keeps a copy only
        // of what Options.GetTypeInfo returns.
        return jsonTypeInfo;
    }
}
