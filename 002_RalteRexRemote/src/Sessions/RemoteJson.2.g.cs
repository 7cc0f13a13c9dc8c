#pragma warning disable CA1806, CA1869, CS0618, CS8602, CS8604, CS8631, CS8766, CS8767, CS8769

namespace RalteRex.Remote.Sessions
{
    /// <summary>Source-generated serialization context for the Remote wire types.</summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, RespectNullableAnnotations = true, RespectRequiredConstructorParameters = true, AllowOutOfOrderMetadataProperties = true, Converters = new global::System.Type[] { typeof(global::RalteRex.Remote.Sessions.GuidNConverter) })]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.RpcRequest))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.SignalMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.TransportFrame))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.HelloParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.CameraParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamOpenParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamQualityParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamFeedbackParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.DetectionsSubscribeParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.WatchParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.SnapshotParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.EventsListParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.EventParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.SdpAnswerParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.PushSubscribeParams))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.EmptyResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.HelloResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraDto>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.CameraSetsResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamOpenResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamQualityResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.DetectionsSubscribeResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.EventPageResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.ByteReply))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.SdpEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.CameraEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamQualityEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.StreamMovedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::RalteRex.Remote.Sessions.DetectionsEvent))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "11.0.15.3018")]
    internal sealed partial class RemoteJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventsListRequest> Create_EventsListRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.EventsListRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventsListRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.EventsListRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.EventsListRequest((long)args[0], (global::RalteRex.Remote.Sessions.EventsListParams)args[1]),
                    PropertyMetadataInitializer = _ => EventsListRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = EventsListRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.EventsListRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(long), typeof(global::RalteRex.Remote.Sessions.EventsListParams) }, modifiers: null),
                    SerializeHandler = EventsListRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.EventsListRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EventsListRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RalteRex.Remote.Sessions.EventsListParams>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.EventsListRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.EventsListRequest)obj).Params,
                Setter = static (obj, value) => __set_EventsListRequest_Params((global::RalteRex.Remote.Sessions.EventsListRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Params",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.EventsListRequest).GetProperty("Params", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(global::RalteRex.Remote.Sessions.EventsListParams), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.RpcRequest)obj).Id,
                Setter = static (obj, value) => __set_EventsListRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(long), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MethodName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsChatty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(bool), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }
        private void EventsListRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.EventsListRequest? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_params);
            EventsListParamsSerializeHandler(writer, value.Params);
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EventsListRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Params",
                ParameterType = typeof(global::RalteRex.Remote.Sessions.EventsListParams),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = default,
                IsNullable = true,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventThumbnailRequest> EventThumbnailRequest => _EventThumbnailRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventThumbnailRequest>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventThumbnailRequest> Create_EventThumbnailRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.EventThumbnailRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.EventThumbnailRequest> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.EventThumbnailRequest> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.EventThumbnailRequest((long)args[0], (global::RalteRex.Remote.Sessions.EventParams)args[1]),
                    PropertyMetadataInitializer = _ => EventThumbnailRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = EventThumbnailRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(long), typeof(global::RalteRex.Remote.Sessions.EventParams) }, modifiers: null),
                    SerializeHandler = EventThumbnailRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.EventThumbnailRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EventThumbnailRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RalteRex.Remote.Sessions.EventParams>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.EventThumbnailRequest)obj).Params,
                Setter = static (obj, value) => __set_EventThumbnailRequest_Params((global::RalteRex.Remote.Sessions.EventThumbnailRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Params",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest).GetProperty("Params", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(global::RalteRex.Remote.Sessions.EventParams), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.EventThumbnailRequest)obj).IsChatty,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsChatty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.EventThumbnailRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(bool), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.RpcRequest)obj).Id,
                Setter = static (obj, value) => __set_EventThumbnailRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(long), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MethodName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(string), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsChatty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(bool), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }
        private void EventThumbnailRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.EventThumbnailRequest? value)
        {
            static global::System.Exception ThrowPropertyNullException(string propertyName) => new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "EventThumbnailRequest"));

            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::RalteRex.Remote.Sessions.EventParams? valueParams = value.Params;
            if (valueParams == null)
            {
                throw ThrowPropertyNullException("params");
            }
            writer.WritePropertyName(PropName_params);
            EventParamsSerializeHandler(writer, valueParams);
            writer.WriteBoolean(PropName_isChatty, value.IsChatty);
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EventThumbnailRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Params",
                ParameterType = typeof(global::RalteRex.Remote.Sessions.EventParams),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.HelloParams> HelloParams => _HelloParams ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.HelloParams>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.HelloParams));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.HelloParams> Create_HelloParams(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.HelloParams>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.HelloParams> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.HelloParams> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.HelloParams((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                    PropertyMetadataInitializer = _ => HelloParamsPropInit(options),
                    ConstructorParameterMetadataInitializer = HelloParamsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.HelloParams).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::System.Collections.Generic.IReadOnlyList<string>) }, modifiers: null),
                    SerializeHandler = HelloParamsSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.HelloParams>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HelloParamsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.HelloParams),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.HelloParams)obj).Codecs,
                Setter = static (obj, value) => __set_HelloParams_Codecs((global::RalteRex.Remote.Sessions.HelloParams)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Codecs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.HelloParams).GetProperty("Codecs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, propertyType: typeof(global::System.Collections.Generic.IReadOnlyList<string>), indexParameters: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            return properties;
        }
        private void HelloParamsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.HelloParams? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_codecs);
            IReadOnlyListStringSerializeHandler(writer, value.Codecs);
            writer.WriteEndObject();
        }
    }
}
