// Stand-in for the Unity engine: what Object.Instantiate does. A GameObject is copied with its whole
// tree; each component is made with its public parameterless constructor and its fields are copied
// member-wise, references to objects inside the copied tree re-pointed to their copies (also inside
// arrays and lists, which are copied). Other objects (materials, textures ...) are copied member-wise.
using System.Collections;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine;

/// <summary>
/// Fields are copied by reflection, private and non-serialized ones included, for each type below
/// Il2CppSystem.Object, skipping only fields marked NotCopied. Unity instead copies only what its
/// serialization keeps and leaves other fields at their initial values.
/// </summary>
internal static class ObjectCopier
{
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    public static Object Copy(Object original, Transform? parent, bool worldPositionStays)
    {
        if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var source = original.Resolved as Object ?? original;
        switch (source)
        {
            case GameObject go:
                return CopyTree(go, parent, worldPositionStays);
            case Component component:
                var copy = CopyTree(component.gameObject, parent, worldPositionStays);
                return copy.Components[component.gameObject.Components.IndexOf(component)];
            case Material material:
                return new Material(material) { name = material.name + "(Clone)" };
            default:
                var made = (Object)Activator.CreateInstance(source.GetType(), nonPublic: true)!;
                CopyFields(source, made, new Dictionary<Il2CppObjectBase, Il2CppObjectBase>(ReferenceEqualityComparer.Instance));
                made.name = source.name + "(Clone)";
                return made;
        }
    }

    private static GameObject CopyTree(GameObject original, Transform? parent, bool worldPositionStays)
    {
        var map = new Dictionary<Il2CppObjectBase, Il2CppObjectBase>(ReferenceEqualityComparer.Instance);
        var root = MakeShape(original, map);
        foreach (var pair in map)
            if (pair.Key is Component from) CopyFields(from, pair.Value, map);
        root.name = original.name + "(Clone)";
        if (parent != null)
        {
            // Local values are copied; in world space the original's world place is kept instead.
            if (worldPositionStays)
            {
                root.transform.SetPositionAndRotation(original.transform.position, original.transform.rotation);
                root.transform.localScale = original.transform.lossyScale;
            }
            root.transform.SetParent(parent, worldPositionStays);
        }
        return root;
    }

    // The copy's GameObjects, Transforms and components, each mapped from its original; no fields yet.
    private static GameObject MakeShape(GameObject original, Dictionary<Il2CppObjectBase, Il2CppObjectBase> map)
    {
        var copy = new GameObject(original.name)
        {
            layer = original.layer,
            hideFlags = original.hideFlags,
        };
        copy.SetActive(original.activeSelf);
        map[original] = copy;
        if (original.transform is RectTransform) copy.AddComponent<RectTransform>();
        map[original.transform] = copy.transform;
        foreach (var component in original.Components)
        {
            if (component is Transform) continue;
            // Unity sends Awake and OnEnable to components on an active copy, but no such message
            // is sent to these copies.
            var made = (Component)Activator.CreateInstance(component.GetType())!;
            copy.Attach(made);
            map[component] = made;
        }
        foreach (var child in original.transform.Children)
        {
            var childCopy = MakeShape(child.gameObject, map);
            childCopy.transform.SetParent(copy.transform, false);
        }
        return copy;
    }

    /// <summary>Copies every field below Il2CppSystem.Object, except engine links marked [NotCopied].</summary>
    private static void CopyFields(object from, object to, Dictionary<Il2CppObjectBase, Il2CppObjectBase> map)
    {
        for (var type = from.GetType(); type != null && type != typeof(Il2CppSystem.Object); type = type.BaseType)
        {
            foreach (var field in type.GetFields(InstanceFields))
            {
                if (field.IsDefined(typeof(NotCopiedAttribute), false)) continue;
                field.SetValue(to, Remap(field.GetValue(from), map));
            }
        }
    }


    private static object? Remap(object? value, Dictionary<Il2CppObjectBase, Il2CppObjectBase> map)
    {
        switch (value)
        {
            case null:
                return null;
            case Il2CppObjectBase wrapped:
                return RemapObject(wrapped, map);
            case Array array:
                var element = array.GetType().GetElementType()!;
                var copy = Array.CreateInstance(element, array.Length);
                for (var i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var listCopy = (IList)Activator.CreateInstance(value.GetType())!;
                foreach (var item in list) listCopy.Add(Remap(item, map));
                return listCopy;
            // Any other reference, such as an instance of a plain serializable class or a
            // Dictionary, ends up shared by the original and the copy. Unity's serialization gives
            // the copy its own instance of a serialized class and leaves a non-serialized field at
            // its initial value.
            default:
                return value;
        }
    }

    private static object RemapObject(Il2CppObjectBase value, Dictionary<Il2CppObjectBase, Il2CppObjectBase> map)
    {
        if (map.TryGetValue(value, out var mapped)) return mapped;
        var type = value.GetType();
        // A wrapper of an object inside the tree becomes a wrapper of its copy.
        var behind = value.Resolved;
        if (!ReferenceEquals(behind, value) && map.TryGetValue(behind, out var behindCopy))
        {
            var constructor = type.GetConstructor([typeof(IntPtr)]);
            if (constructor != null) return constructor.Invoke([behindCopy.Pointer]);
        }
        // Il2Cpp arrays and lists are copied, their items re-pointed.
        if (IsGeneric(type, typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<>)) && value is IEnumerable items
            && type.GetConstructor([type.BaseType!.GetGenericArguments()[0].MakeArrayType()]) is { } fromArray)
        {
            var elementType = type.BaseType!.GetGenericArguments()[0];
            var source = items.Cast<object?>().ToArray();
            var array = Array.CreateInstance(elementType, source.Length);
            for (var i = 0; i < source.Length; i++) array.SetValue(Remap(source[i], map), i);
            return fromArray.Invoke([array]);
        }
        if (IsGeneric(type, typeof(Il2CppSystem.Collections.Generic.List<>)) && value is IEnumerable listItems)
        {
            var copy = Activator.CreateInstance(type)!;
            var add = type.GetMethod("Add")!;
            foreach (var item in listItems.Cast<object?>().ToArray()) add.Invoke(copy, [Remap(item, map)]);
            return copy;
        }
        return value;
    }

    private static bool IsGeneric(Type type, Type definition)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == definition) return true;
        return false;
    }
}
