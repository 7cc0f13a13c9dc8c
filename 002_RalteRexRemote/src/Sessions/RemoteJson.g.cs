#nullable enable annotations

#pragma warning disable CS0162

using System;
using System.Reflection;

namespace RalteRex.Remote.Sessions
{
    internal sealed partial class RemoteJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private void CameraDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraDto? value)
        {
            void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "CameraDto"));
            }
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            {
                string? __value_name = value.Name;
                if (__value_name == null)
                {
                    ThrowPropertyNullException("name");
                }
                writer.WriteString(PropName_name, __value_name);
            }

            writer.WriteBoolean(PropName_online, value.Online);
            writer.WriteString(PropName_codec, value.Codec);
            writer.WriteNumber(PropName_width, value.Width);
            writer.WriteNumber(PropName_height, value.Height);
            writer.WriteBoolean(PropName_supported, value.Supported);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Online",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Codec",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true
            },
            new()
            {
                Name = "Width",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Height",
                ParameterType = typeof(int),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Supported",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            }
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::RalteRex.Remote.Sessions.CameraEvent"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraEvent> CameraEvent
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraEvent>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CameraEvent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraEvent> Create_CameraEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CameraEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraEvent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CameraEvent>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CameraEvent((global::System.Guid)args[0]),
                    PropertyMetadataInitializer = _ => CameraEventPropInit(options),
                    ConstructorParameterMetadataInitializer = CameraEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraEvent).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(global::System.Guid) }, null),
                    SerializeHandler = CameraEventSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CameraEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CameraEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraEvent),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraEvent)obj).CameraId,
                Setter = static (obj, value) => __set_CameraEvent_CameraId((global::RalteRex.Remote.Sessions.CameraEvent)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CameraId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraEvent).GetProperty("CameraId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            return properties;
        }

        private void CameraEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraEvent? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_cameraId, value.CameraId);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CameraId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            }
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::RalteRex.Remote.Sessions.CameraParams"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraParams> CameraParams
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraParams>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CameraParams));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraParams> Create_CameraParams(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CameraParams>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraParams> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CameraParams>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CameraParams((global::System.Guid)args[0]),
                    PropertyMetadataInitializer = _ => CameraParamsPropInit(options),
                    ConstructorParameterMetadataInitializer = CameraParamsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraParams).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(global::System.Guid) }, null),
                    SerializeHandler = CameraParamsSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CameraParams>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CameraParamsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraParams),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraParams)obj).CameraId,
                Setter = static (obj, value) => __set_CameraParams_CameraId((global::RalteRex.Remote.Sessions.CameraParams)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CameraId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraParams).GetProperty("CameraId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            return properties;
        }

        private void CameraParamsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraParams? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_cameraId, value.CameraId);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraParamsCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CameraId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            }
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::RalteRex.Remote.Sessions.CameraSetDto"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetDto> CameraSetDto
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetDto>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CameraSetDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetDto> Create_CameraSetDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RalteRex.Remote.Sessions.CameraSetDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RalteRex.Remote.Sessions.CameraSetDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RalteRex.Remote.Sessions.CameraSetDto((global::System.Guid)args[0], (string)args[1], (int)args[2], (int)args[3], (global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>)args[4]),
                    PropertyMetadataInitializer = _ => CameraSetDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = CameraSetDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(global::System.Guid), typeof(string), typeof(int), typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>) }, null),
                    SerializeHandler = CameraSetDtoSerializeHandler,
                    PolymorphismOptions = new global::System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions(),
                    TypeClassifierFactory = null
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RalteRex.Remote.Sessions.CameraSetDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CameraSetDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetDto),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetDto)obj).Id,
                Setter = static (obj, value) => __set_CameraSetDto_Id((global::RalteRex.Remote.Sessions.CameraSetDto)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetDto),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetDto)obj).Name,
                Setter = static (obj, value) => __set_CameraSetDto_Name((global::RalteRex.Remote.Sessions.CameraSetDto)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetDto),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetDto)obj).Rows,
                Setter = static (obj, value) => __set_CameraSetDto_Rows((global::RalteRex.Remote.Sessions.CameraSetDto)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rows",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetProperty("Rows", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetDto),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetDto)obj).Cols,
                Setter = static (obj, value) => __set_CameraSetDto_Cols((global::RalteRex.Remote.Sessions.CameraSetDto)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Cols",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetProperty("Cols", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RalteRex.Remote.Sessions.CameraSetDto),
                Converter = null,
                Getter = static obj => ((global::RalteRex.Remote.Sessions.CameraSetDto)obj).Tiles,
                Setter = static (obj, value) => __set_CameraSetDto_Tiles((global::RalteRex.Remote.Sessions.CameraSetDto)obj, value),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tiles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RalteRex.Remote.Sessions.CameraSetDto).GetProperty("Tiles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>), global::System.Array.Empty<Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }

        private void CameraSetDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::RalteRex.Remote.Sessions.CameraSetDto? value)
        {
            void ThrowPropertyNullException(string propertyName)
            {
                throw new global::System.Text.Json.JsonException(string.Format("The property or field '{0}' on type '{1}' doesn't allow getting null values. Consider updating its nullability annotation.", propertyName, "CameraSetDto"));
            }
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            {
                string? __value_name = value.Name;
                if (__value_name == null)
                {
                    ThrowPropertyNullException("name");
                }
                writer.WriteString(PropName_name, __value_name);
            }

            writer.WriteNumber(PropName_rows, value.Rows);
            writer.WriteNumber(PropName_cols, value.Cols);
            global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto> __value_tiles = value.Tiles;
            if (__value_tiles == null)
            {
                ThrowPropertyNullException("tiles");
            }
            writer.WritePropertyName(PropName_tiles);
            IReadOnlyListSetTileDtoSerializeHandler(writer, __value_tiles);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CameraSetDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Rows",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Cols",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new()
            {
                Name = "Tiles",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::RalteRex.Remote.Sessions.SetTileDto>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            }
        };
        /// <summary>
        /// The JsonTypeInfo for <see cref="global::RalteRex.Remote.Sessions.CameraSetsRequest"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsRequest> CameraSetsRequest
        {
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RalteRex.Remote.Sessions.CameraSetsRequest>)Options.GetTypeInfo(typeof(global::RalteRex.Remote.Sessions.CameraSetsRequest));
        }
    }
}
#pragma warning restore CS0162
