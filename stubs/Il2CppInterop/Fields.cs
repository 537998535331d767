// Stand-in for the Il2Cpp interop: the fields of injected classes. Here a field is a plain value holder
// (src/ only imports the namespace).
namespace Il2CppInterop.Runtime.InteropTypes.Fields;

public sealed class Il2CppValueField<T> where T : unmanaged
{
    public T Value { get; set; }
}
