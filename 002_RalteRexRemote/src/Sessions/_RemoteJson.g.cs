#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace RalteRex.Remote.Sessions
{
    internal sealed partial class RemoteJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SnapshotRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RalteRex.Remote.Sessions.SnapshotParams>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.SnapshotRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.SnapshotRequest)obj).Params,
                Setter = static (obj, value) => __set_SnapshotRequest_Params((global::RalteRex.Remote.Sessions.SnapshotRequest)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Params",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.SnapshotRequest).GetProperty("Params", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::RalteRex.Remote.Sessions.SnapshotParams), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = true,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.SnapshotRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.SnapshotRequest)obj).IsChatty,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsChatty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.SnapshotRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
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
                Setter = static (obj, value) => __set_SnapshotRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            return properties;
        }

        private void SnapshotRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.SnapshotRequest? value)
        {
            static void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "SnapshotRequest"));
            }

            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueParams = value.Params;
            if (__valueParams is null)
            {
                ThrowPropertyNullException("params");
            }
            writer.WritePropertyName(PropName_params);
            SnapshotParamsSerializeHandler(writer, __valueParams);
            writer.WriteBoolean(PropName_isChatty, value.IsChatty);
            writer.WriteNumber(PropName_id, value.Id);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SnapshotRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Params",
                ParameterType = typeof(global::RalteRex.Remote.Sessions.SnapshotParams),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::RalteRex.Remote.Sessions.StreamCloseRequest"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamCloseRequest> StreamCloseRequest => _StreamCloseRequest ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamCloseRequest>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.StreamCloseRequest));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamCloseRequest> Create_StreamCloseRequest(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.StreamCloseRequest>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamCloseRequest> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.StreamCloseRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.StreamCloseRequest((long)args[0], (global::RalteRex.Remote.Sessions.CameraParams)args[1]),
                    PropertyMetadataInitializer = _ => StreamCloseRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = StreamCloseRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.StreamCloseRequest).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(long), typeof(global::RalteRex.Remote.Sessions.CameraParams) }, null),
                    SerializeHandler = StreamCloseRequestSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.StreamCloseRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
                jsonTypeInfo.UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] StreamCloseRequestPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::RalteRex.Remote.Sessions.CameraParams>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.StreamCloseRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.StreamCloseRequest)obj).Params,
                Setter = static (obj, value) => __set_StreamCloseRequest_Params((global::RalteRex.Remote.Sessions.StreamCloseRequest)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Params",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.StreamCloseRequest).GetProperty("Params", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::RalteRex.Remote.Sessions.CameraParams), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.RpcRequest),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.RpcRequest)obj).Id,
                Setter = static (obj, value) => __set_StreamCloseRequest_Id((global::RalteRex.Remote.Sessions.RpcRequest)obj, value!),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("MethodName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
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
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.RpcRequest).GetProperty("IsChatty", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void StreamCloseRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.StreamCloseRequest? value)
        {
            static void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "StreamCloseRequest"));
            }

            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueParams = value.Params;
            if (__valueParams is null)
            {
                ThrowPropertyNullException("params");
            }
            writer.WritePropertyName(PropName_params);
            CameraParamsSerializeHandler(writer, __valueParams);
            writer.WriteNumber(PropName_id, value.Id);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] StreamCloseRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Params",
                ParameterType = typeof(global::RalteRex.Remote.Sessions.CameraParams),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo"/> for <see cref="global::RalteRex.Remote.Sessions.StreamFeedbackParams"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamFeedbackParams> StreamFeedbackParams => _StreamFeedbackParams ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamFeedbackParams>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.StreamFeedbackParams));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamFeedbackParams> Create_StreamFeedbackParams(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.StreamFeedbackParams>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.StreamFeedbackParams> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.StreamFeedbackParams>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.StreamFeedbackParams((global::System.Guid)args[0], (long)args[1], (long)args[2], (long)args[3]),
                    PropertyMetadataInitializer = _ => StreamFeedbackParamsPropInit(options),
                    ConstructorParameterMetadataInitializer = StreamFeedbackParamsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.StreamFeedbackParams).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(global::System.Guid), typeof(long), typeof(long), typeof(long) }, null),
                    SerializeHandler = StreamFeedbackParamsSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.StreamFeedbackParams>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0612, CS0618
