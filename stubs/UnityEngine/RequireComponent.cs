// Stand-in for the Unity engine: RequireComponent. AddComponent adds the required components first
// (a required RectTransform replaces the Transform), as the engine does.
namespace UnityEngine;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute
{
    public RequireComponent(Type requiredComponent) => Required = requiredComponent;

    internal Type Required { get; }
}
