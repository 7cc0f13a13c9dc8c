/*
 * Empty record serving as the common type for action configurations.
 */
namespace RalteRex.Common.Actions;

public record ActionConfigBase();
