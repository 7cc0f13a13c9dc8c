#nullable enable
#pragma warning disable CS0162

namespace RalteRex.Remote.Sessions
{
    /// <summary>
    /// Source-generated System.Text.Json context for the remote protocol DTOs.
    /// </summary>
    internal sealed partial class RemoteJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsRequest> Create_CameraSetsRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CameraSetsRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsRequest>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CameraSetsRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CameraSetsRequest((long)args[0]!),
                    PropertyMetadataInitializer = _ => CameraSetsRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = CameraSetsRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetsRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(long) }, modifiers: null),
                    SerializeHandler = CameraSetsRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CameraSetsRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CameraSetsRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.RpcRequest)obj).Id,
                Setter = static (obj, value) => __set_CameraSetsRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            return properties;
        }

        private void CameraSetsRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraSetsRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraSetsRequestCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(long),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsResult> CameraSetsResult
        {
            get => _CameraSetsResult ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsResult>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CameraSetsResult));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsResult> Create_CameraSetsResult(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CameraSetsResult>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsResult>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CameraSetsResult>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CameraSetsResult((global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>)args[0]!, (global::System.Nullable<global::System.Guid>)args[1]!),
                    PropertyMetadataInitializer = _ => CameraSetsResultPropInit(options),
                    ConstructorParameterMetadataInitializer = CameraSetsResultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetsResult).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>), typeof(global::System.Nullable<global::System.Guid>) }, modifiers: null),
                    SerializeHandler = CameraSetsResultSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CameraSetsResult>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CameraSetsResultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetsResult),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetsResult)obj).Sets,
                Setter = static (obj, value) => __set_CameraSetsResult_Sets((global::RalteRex.Remote.Sessions.CameraSetsResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sets",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetsResult).GetProperty("Sets", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Guid>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetsResult),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetsResult)obj).Active,
                Setter = static (obj, value) => __set_CameraSetsResult_Active((global::RalteRex.Remote.Sessions.CameraSetsResult)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Active",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetsResult).GetProperty("Active", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Guid>>(options, info1);
            return properties;
        }

        private void CameraSetsResultSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraSetsResult? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto> __value_Sets = value.Sets;
            if (__value_Sets is null)
            {
                ThrowPropertyNullException("sets");
            }

            writer.WritePropertyName(PropName_sets);
            IReadOnlyListCameraSetDtoSerializeHandler(writer, __value_Sets);

            writer.WritePropertyName(PropName_active);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Active, NullableGuid);

            writer.WriteEndObject();

            void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException($"The property or field '{propertyName}' on type '{"CameraSetsResult"}' doesn't allow getting null values. Consider updating its nullability annotation.");
            }
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraSetsResultCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Sets",
                    ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.CameraSetDto>),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Active",
                    ParameterType = typeof(global::System.Nullable<global::System.Guid>),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                }
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CamerasListRequest> CamerasListRequest
        {
            get => _CamerasListRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CamerasListRequest>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CamerasListRequest));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CamerasListRequest> Create_CamerasListRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CamerasListRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CamerasListRequest>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CamerasListRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CamerasListRequest((long)args[0]!),
                    PropertyMetadataInitializer = _ => CamerasListRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = CamerasListRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CamerasListRequest).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(long) }, modifiers: null),
                    SerializeHandler = CamerasListRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CamerasListRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CamerasListRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.RpcRequest)obj).Id,
                Setter = static (obj, value) => __set_CamerasListRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);
            return properties;
        }

        private void CamerasListRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CamerasListRequest? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CamerasListRequestCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Id",
                    ParameterType = typeof(long),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                }
            };
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.DetectionsEvent> DetectionsEvent
        {
            get => _DetectionsEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.DetectionsEvent>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.DetectionsEvent));
        }
    }
}
