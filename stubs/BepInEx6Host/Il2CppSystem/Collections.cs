// Stand-in for the IL2CPP interop's Il2CppSystem.Collections.Generic: the game's own
// list and dictionary types, here plain .NET collections under the same names.
namespace Il2CppSystem.Collections.Generic;

public class List<T> : System.Collections.Generic.List<T>
{
    public List() { }
    public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
}

public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    where TKey : notnull
{
}
