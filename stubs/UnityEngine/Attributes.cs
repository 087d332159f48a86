// Stand-in for the script attributes of the Unity engine (not the engine): markers, and the few values the engine reads.
using System;

namespace UnityEngine;

public sealed class SerializeField : Attribute { }
public sealed class HideInInspector : Attribute { }
public sealed class DisallowMultipleComponent : Attribute { }
public sealed class ExecuteAlways : Attribute { }
public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

public sealed class CreateAssetMenuAttribute : Attribute
{
    public string fileName { get; set; }
    public string menuName { get; set; }
}

// Lower orders run first.
public class DefaultExecutionOrder(int order) : Attribute
{
    public int order { get; } = order;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    internal readonly Type[] Types;
    /// <summary>
    /// Takes one or two types; Unity's attribute also has a three-type constructor.
    /// </summary>
    public RequireComponent(Type requiredComponent) => Types = [requiredComponent];
    public RequireComponent(Type requiredComponent, Type requiredComponent2) => Types = [requiredComponent, requiredComponent2];
}

public class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
    /// <summary>
    /// The load type is dropped here, while Unity keeps it in loadType.
    /// </summary>
    public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
}

public abstract class PropertyAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class HeaderAttribute : PropertyAttribute { public HeaderAttribute(string header) { } }
public class TooltipAttribute : PropertyAttribute { public TooltipAttribute(string tooltip) { } }
public sealed class MinAttribute : PropertyAttribute { public MinAttribute(float min) { } }
public sealed class RangeAttribute : PropertyAttribute { public RangeAttribute(float min, float max) { } }
public sealed class TextAreaAttribute : PropertyAttribute { public TextAreaAttribute(int minLines, int maxLines) { } }
