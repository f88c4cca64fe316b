/*
 * Supplies System.Text.Json metadata and fast write paths for three IPC message types:
 * DiagnosticsRequest, EventList and EventListRequest. For each type, a public JsonTypeInfo
 * property caches whatever Options.GetTypeInfo returns. A Create_ method builds that metadata
 * unless a custom converter is registered at runtime. The metadata links a property initializer
 * (PropInit), a constructor-parameter initializer (CtorParamInit) and a serialize handler that
 * writes JSON straight to a Utf8JsonWriter. Every property setter throws because the properties
 * are init-only, so reading JSON always goes through a creator lambda. That lambda receives the
 * collected values in an args array ordered by the parameter positions. Disabling warnings 693 and
 * 1591 silences type-parameter shadowing and missing XML doc comments in this part of the class.
 */
#pragma warning disable 693, 1591
namespace ZalvaRa.Ipc
{
    public sealed partial class IpcJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Returns six property descriptors for DiagnosticsRequest, in the same order as the
        /// constructor-parameter positions 0–5 declared in DiagnosticsRequestCtorParamInit. The
        /// serializer uses them for metadata-driven reads and writes. The array size must match the
        /// number of filled slots, or the unfilled entries stay null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DiagnosticsRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // Consent is a bool, so there is no null case. The setter throws because the property
            // is init-only; during reads the value reaches the object through the parameterized
            // creator instead. The attribute factory reflects on the property only when attributes
            // are actually requested.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).Consent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Consent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("Consent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);
            // Marking Consent required means a JSON object without a Consent member fails
            // deserialization with a JsonException, rather than defaulting to false.
            properties[0].IsRequired = true;

            // ConsentTextId is described like Consent: read through the getter and assigned only
            // through the creator. Unlike Consent it is a reference type, so its nullability flags
            // below matter.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).ConsentTextId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConsentTextId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("ConsentTextId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // ConsentTextId must be present in incoming JSON, just like Consent.
            properties[1].IsRequired = true;
            // These flags record a non-nullable annotation on both read and write. When the
            // options enable nullable-annotation checks, a JSON null for this member is rejected;
            // otherwise they have no effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).ConsentVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConsentVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("ConsentVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // ConsentVersion follows the same rules as ConsentTextId: it is required, and when
            // annotation checks are on it must be non-null.
            properties[2].IsRequired = true;
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).UserMessage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserMessage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("UserMessage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // UserMessage sets no required or nullability flags, so it may be missing from the
            // JSON or be null. A missing member leaves it null.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).Locale,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Locale",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("Locale", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Locale is optional and nullable, the same as UserMessage.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.DiagnosticsRequest)obj).Source,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Source",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.DiagnosticsRequest).GetProperty("Source", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Source is optional and nullable as well, which completes all six slots before the
            // array is returned.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            return properties;
        }

        /// <summary>
        /// Writes a DiagnosticsRequest without walking the property metadata, and is used when the
        /// options allow the fast path. A null instance becomes a JSON null. Otherwise Consent is
        /// always written, and each string member is written only when non-null. For example,
        /// Consent=false, ConsentTextId="t1" and everything else null produce an object with just
        /// those two members. Null strings are omitted rather than written as null, including the
        /// required ones.
        /// </summary>
        private void DiagnosticsRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.DiagnosticsRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Start and end calls must pair up around the member writes, or the writer fails.
            writer.WriteStartObject();
            // The bool is written unconditionally, so false appears in the output rather than
            // being dropped.
            writer.WriteBoolean(PropName_consent, value.Consent);
            // Each getter is read once into a local, so the null check and the write both use the
            // same value.
            string valueConsentTextId = value.ConsentTextId;
            if (valueConsentTextId != null)
            {
                writer.WriteString(PropName_consentTextId, valueConsentTextId);
            }
            string valueConsentVersion = value.ConsentVersion;
            if (valueConsentVersion != null)
            {
                writer.WriteString(PropName_consentVersion, valueConsentVersion);
            }
            string valueUserMessage = value.UserMessage;
            if (valueUserMessage != null)
            {
                writer.WriteString(PropName_userMessage, valueUserMessage);
            }
            string valueLocale = value.Locale;
            if (valueLocale != null)
            {
                writer.WriteString(PropName_locale, valueLocale);
            }
            string valueSource = value.Source;
            // Source is the last optional member, and like the others it is skipped entirely when
            // null.
            if (valueSource != null)
            {
                writer.WriteString(PropName_source, valueSource);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the six values the deserializer collects before creating a DiagnosticsRequest.
        /// Position is the index into the args array, and Name matches the JSON property.
        /// IsMemberInitializer=true means each value is assigned as an init property in an object
        /// initializer, not passed to a real constructor parameter. IsNullable is false for the
        /// first three and true for the last three, matching the property annotations.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DiagnosticsRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Consent",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ConsentTextId",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "ConsentVersion",
                ParameterType = typeof(string),
                Position = 2,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "UserMessage",
                ParameterType = typeof(string),
                Position = 3,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Locale",
                ParameterType = typeof(string),
                Position = 4,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Source",
                ParameterType = typeof(string),
                Position = 5,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Cached metadata for EventList. On first access it is looked up through
        /// Options.GetTypeInfo, cast to the generic form, and stored in _EventList; later reads
        /// return the stored instance. Because the ??= is not atomic, two threads may both resolve
        /// it on first use.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventList> EventList
        {
            get => _EventList ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventList>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.EventList));
        }

        /// <summary>
        /// Builds EventList metadata for the given options. If the options hold a converter for
        /// EventList added at runtime, TryGetTypeInfoForRuntimeCustomConverter returns type info
        /// wrapping that converter and the object description below is skipped. Either way the
        /// result is stamped with this context as its resolver.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventList> Create_EventList(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.EventList>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventList> jsonTypeInfo))
            {
                // With ObjectCreator null there is no parameterless creation path. Reading buffers
                // Events into args[0] and HasMore into args[1], then builds the object with an
                // initializer. The property initializer captures the options passed to this
                // method, so the property metadata is built against the same options.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.EventList> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.EventList { Events = (global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent>)args[0], HasMore = (bool)args[1] },
                    PropertyMetadataInitializer = _ => EventListPropInit(options),
                    ConstructorParameterMetadataInitializer = EventListCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.EventList).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = EventListSerializeHandler
                };

                // CreateObjectInfo combines the creators, initializers and handler into a single
                // JsonTypeInfo for EventList.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Ipc.Messages.EventList>(options, objectInfo);
                // Null number handling makes this type inherit the number handling set on the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Recording the resolver ties the type info to this context, so the options can tell
            // which resolver produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns the two EventList property descriptors, Events at index 0 and HasMore at index
        /// 1, matching the constructor-parameter positions.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EventListPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            // Events is typed as IReadOnlyList of JournalEvent. No converter is set here, so the
            // list converter comes from the options when the metadata is resolved.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent>> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.EventList),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.EventList)obj).Events,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Events",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.EventList).GetProperty("Events", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent>>(options, info0);
            // Events is annotated non-nullable for both get and set. When the options enable
            // annotation checks, a null list is rejected on read and on write.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::ZalvaRa.Ipc.Messages.EventList),
                Converter = null,
                Getter = static obj => ((global::ZalvaRa.Ipc.Messages.EventList)obj).HasMore,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HasMore",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.EventList).GetProperty("HasMore", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // HasMore is a bool and is not marked required, so a missing member leaves it false.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            return properties;
        }

        /// <summary>
        /// Fast-path writer for EventList. A null instance becomes a JSON null. A null Events list
        /// leaves the events member out completely. Otherwise the list is delegated to
        /// IReadOnlyListJournalEventSerializeHandler, and HasMore is always written last, even when
        /// false.
        /// </summary>
        private void EventListSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::ZalvaRa.Ipc.Messages.EventList value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent> valueEvents = value.Events;
            if (valueEvents != null)
            {
                // The property name has to be written before the delegated call, because the list
                // handler writes only the array value.
                writer.WritePropertyName(PropName_events);
                IReadOnlyListJournalEventSerializeHandler(writer, valueEvents);
            }
            // HasMore follows Events, so the output member order is Events then HasMore.
            writer.WriteBoolean(PropName_hasMore, value.HasMore);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter slots for creating an EventList. Slot 0 receives the Events list and slot 1
        /// receives HasMore; the creator lambda casts each slot to these types. Both slots are
        /// marked non-nullable.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EventListCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Events",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::ZalvaRa.Ipc.Messages.JournalEvent>),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "HasMore",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// Cached metadata for EventListRequest, resolved through Options on first access and held
        /// in _EventListRequest afterwards, with the same non-atomic caching as EventList.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventListRequest> EventListRequest
        {
            get => _EventListRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventListRequest>)Options.GetTypeInfo(typeof(global::ZalvaRa.Ipc.Messages.EventListRequest));
        }

        /// <summary>
        /// Builds EventListRequest metadata, or adopts a runtime custom converter when the options
        /// hold one, and stamps this context as the resolver in both cases.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventListRequest> Create_EventListRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::ZalvaRa.Ipc.Messages.EventListRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::ZalvaRa.Ipc.Messages.EventListRequest> jsonTypeInfo))
            {
                // The creator casts args[0] to long? for BeforeSequence and args[1] to int? for
                // Limit. Both types are nullable, so null slot values convert to null properties
                // without failing the casts.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::ZalvaRa.Ipc.Messages.EventListRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::ZalvaRa.Ipc.Messages.EventListRequest { BeforeSequence = (long?)args[0], Limit = (int?)args[1] },
                    PropertyMetadataInitializer = _ => EventListRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = EventListRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::ZalvaRa.Ipc.Messages.EventListRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = EventListRequestSerializeHandler
                };

                // Object metadata is created only on the path without a custom converter. The
                // property and parameter initializers it references run later, when the serializer
                // first needs them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::ZalvaRa.Ipc.Messages.EventListRequest>(options, objectInfo);
                // Number handling falls back to the options' setting here as well.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches reach this line, so converter-backed type info is also attributed to
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
