/*
 * Extends the System.Text.Json default resolver so values typed as ActionTriggerConfigBase or
 * ActionConfigBase are written and read with a "$type" discriminator naming their concrete type.
 * The two injected maps supply the type-to-key pairs, which are registered each time the contract
 * for one of those base types is built.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using RalteRex.Common.Actions;

namespace RalteRex.Gui.Configuration;

public class PolymorphicTypeResolver : DefaultJsonTypeInfoResolver
{
    private readonly IReadOnlyDictionary<Type, string> _triggerTypeToKey;
    private readonly IReadOnlyDictionary<Type, string> _actionTypeToKey;

    public PolymorphicTypeResolver(IReadOnlyDictionary<Type, string> triggerTypeToKey,
        IReadOnlyDictionary<Type, string> actionTypeToKey)
    {
        _triggerTypeToKey = triggerTypeToKey;
        _actionTypeToKey = actionTypeToKey;
    }

    public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        var typeInfo = base.GetTypeInfo(type, options);

        // Only the exact base type gets the options; contracts for the derived types themselves
        // are left as the base resolver built them.
        if (typeInfo.Type == typeof(ActionTriggerConfigBase))
        {
            // On read, an unrecognised "$type" value falls back to the base type instead of
            // failing; on write, a subtype missing from the map throws.
            var polymorphismOptions = new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = "$type",
                IgnoreUnrecognizedTypeDiscriminators = true,
                UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization
            };

            foreach (var (triggerType, key) in _triggerTypeToKey)
            {
                polymorphismOptions.DerivedTypes.Add(new JsonDerivedType(triggerType, key));
            }

            typeInfo.PolymorphismOptions = polymorphismOptions;
        }

        // Mirrors the trigger block above, so a change to discriminator settings belongs in both.
        if (typeInfo.Type == typeof(ActionConfigBase))
        {
            var polymorphismOptions = new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = "$type",
                IgnoreUnrecognizedTypeDiscriminators = true,
                UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization
            };

            foreach (var (actionType, key) in _actionTypeToKey)
            {
                polymorphismOptions.DerivedTypes.Add(new JsonDerivedType(actionType, key));
            }

            typeInfo.PolymorphismOptions = polymorphismOptions;
        }

        return typeInfo;
    }
}
