/*
 * Builds a flat list of the application's brush resources, for example to show or pick theme
 * colours. It walks the application resources, the resources of its style collection, and every
 * nested Styles group with its merged and theme dictionaries. Color values are wrapped in a
 * SolidColorBrush, and all other value types are skipped. A shared key set keeps only the first
 * entry for each key, so the order of the walk decides which entry wins.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace RalteRex.Gui.Helpers;

public class ResourceEntry
{
	public string Key { get; set; } = string.Empty;

	public IBrush Value { get; set; } = Brushes.Transparent;
}
internal static class ThemeHelper
{
	public static List<ResourceEntry> GetBrushes()
	{
		List<ResourceEntry> resources = [];
		HashSet<string> seenKeys = [];

		EnumerateResourcesRecursive(resources, seenKeys);

		return resources;
	}

	/// <summary>
	/// The order of the calls sets precedence, since any later resource with a key already seen is
	/// ignored. Application.Current must be set; otherwise the dereference throws.
	/// </summary>
	public static void EnumerateResourcesRecursive(List<ResourceEntry> resources, HashSet<string> seenKeys)
	{
		var app = Application.Current;

		// Application-level resources (highest precedence)
		AddResourcesFromDictionary(app!.Resources, resources, seenKeys);
		AddResourceFromMergedDictionaries(app.Resources?.MergedDictionaries, resources, seenKeys);

		AddResourcesFromDictionary(app.Styles.Resources, resources, seenKeys);
		AddResourceFromMergedDictionaries(app.Styles?.Resources?.MergedDictionaries, resources, seenKeys);


		// Styles (supports nested style groups)
		foreach (var style in app.Styles ?? [])
		{
			// Only entries that are Styles groups get walked here. A bare Style at the top level
			// casts to null and is skipped.
			EnumerateStyleRecursive(style as Styles, resources, seenKeys);
		}
	}

	/// <summary>
	/// Depth-first: child styles and nested groups are read before the group's own Resources, so
	/// their keys take precedence.
	/// </summary>
	private static void EnumerateStyleRecursive(Styles? styles, List<ResourceEntry> resources, HashSet<string> seenKeys)
	{
		if (styles == null)
			return;

		foreach (var style in styles)
		{
			// Individual style resources
			if (style is Style s)
				AddResourcesFromStyle(s, resources, seenKeys);

			// Nested styles group (Styles is an IStyle)
			if (style is Styles group)
				EnumerateStyleRecursive(group, resources, seenKeys);
		}

		// Styles container Resources + merged dictionaries
		AddResourcesFromDictionary(styles.Resources, resources, seenKeys);
		AddResourceFromMergedDictionaries(styles.Resources.MergedDictionaries, resources, seenKeys);
	}

	private static void AddResourceFromMergedDictionaries(IList<IResourceProvider>? mergedDictionaries, List<ResourceEntry> resources, HashSet<string> seenKeys)
	{
		if (mergedDictionaries == null || mergedDictionaries.Count == 0)
			return;

		foreach (var resourceProvider in mergedDictionaries)
		{
			AddResourcesFromDictionary(resourceProvider as IResourceDictionary, resources, seenKeys);
		}
	}

	private static void AddResourcesFromDictionary(IResourceDictionary? dict, List<ResourceEntry> resources, HashSet<string> seenKeys)
	{
		if (dict == null)
			return;

		foreach (var kvp in dict)
		{
			// A null key becomes the empty string. A key is recorded only when its value is a
			// brush or a colour, so other values never block a later entry with the same key.
			var key = kvp.Key?.ToString() ?? string.Empty;
			if (seenKeys.Contains(key))
				continue;

			if (kvp.Value is IBrush brush)
			{
				resources.Add(new ResourceEntry { Key = key, Value = brush });
				seenKeys.Add(key);
			}
			else if (kvp.Value is Color color)
			{
				resources.Add(new ResourceEntry { Key = key, Value = new SolidColorBrush(color) });
				seenKeys.Add(key);
			}
		}

		// Merged dictionaries inside this dictionary (recursive)
		if (dict.MergedDictionaries != null)
		{
			// Merged dictionaries are read after the entries of the dictionary itself, so its own
			// keys win over theirs.
			foreach (var md in dict.MergedDictionaries)
			{
				AddResourcesFromDictionary(md as IResourceDictionary, resources, seenKeys);
			}
		}

		// ThemeDictionaries (add ones matching the requested theme, if possible)
		foreach (var themeEntry in dict.ThemeDictionaries)
		{
			var themeKey = themeEntry.Key.ToString();
			// A dictionary keyed Default is treated as the Light one before it is compared with
			// the requested theme variant's key.
			if (themeKey == nameof(ThemeVariant.Default))
				themeKey = nameof(ThemeVariant.Light);

			// Try to include only the active theme variant
			if (Application.Current?.RequestedThemeVariant?.Key.ToString() == themeKey)
			{
				var themeDict = themeEntry.Value as IResourceDictionary;
				AddResourcesFromDictionary(themeDict, resources, seenKeys);
			}
		}
	}

	private static void AddResourcesFromStyle(IStyle style, List<ResourceEntry> resources, HashSet<string> seenKeys)
	{
		// Styles can contain resource dictionaries via Resources property
		if (style is Style s && s.Resources != null)
		{
			AddResourcesFromDictionary(s.Resources, resources, seenKeys);
		}
	}
}
