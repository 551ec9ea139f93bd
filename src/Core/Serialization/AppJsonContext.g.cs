#pragma warning disable CS0162, CS0219, CS1591, CS8073, CS8601, CA1305, CA1810, IDE0060, IL2026, IL3050

namespace EldeVex.Core.Serialization
{
    internal sealed partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
#pragma warning disable CA1861 // Avoid constant arrays as arguments
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UpsertOrderModifierDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto),
                Converter = null,
                Getter = static obj => ((global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto),
                Converter = null,
                Getter = static obj => ((global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = "name",
                AttributeProviderFactory = static () => typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto),
                Converter = null,
                Getter = static obj => ((global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto)obj).Price,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Price",
                JsonPropertyName = "price",
                AttributeProviderFactory = static () => typeof(global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto).GetProperty("Price", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(decimal?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal?>(options, info2);

            return properties;
        }

        private void UpsertOrderModifierDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            if (value.Id is string __value_Id)
            {
                writer.WriteString(PropName_id, __value_Id);
            }

            if (value.Name is string __value_Name)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            if (value.Price is decimal __value_Price)
            {
                writer.WritePropertyName(PropName_price);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Price, NullableDecimal);
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] UpsertOrderModifierDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Price",
                ParameterType = typeof(decimal?),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
#pragma warning restore CA1861 // Avoid constant arrays as arguments

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto> UpsertTableOrderItemDto
        {
            get => _UpsertTableOrderItemDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto>)Options.GetTypeInfo(typeof(global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto> Create_UpsertTableOrderItemDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto() { DishId = (string)args[0], Quantity = (int)args[1], Comment = (string)args[2], Modifiers = (global::System.Collections.Generic.List<global::EldeVex.Core.Networking.Dto.UpsertOrderModifierDto>)args[3], ServerItemIds = (global::System.Collections.Generic.List<string>)args[4] },
                    PropertyMetadataInitializer = _ => UpsertTableOrderItemDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = UpsertTableOrderItemDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = UpsertTableOrderItemDtoSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::EldeVex.Core.Networking.Dto.UpsertTableOrderItemDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
