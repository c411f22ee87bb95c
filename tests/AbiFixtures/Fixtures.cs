// Sample assembly for `abi_check --self-test` (AbiFixtureChecks.cs): overloads, generics,
// modifiers, an event, nesting, generic inheritance and a generic method instantiation.
namespace Abi.Fixtures;

public class Box<T>
{
    public T Value;
    public event EventHandler<T>? Changed;
    public Box(T value) => Value = value;
    public T Echo(T value) => value;
    public int Echo(int value) => value;
    public U Convert<U>(U value) => value;
    public ref readonly T ReadOnlyRef() => ref Value;
    public ref T MutableRef() => ref Value;
    public void Raise() => Changed?.Invoke(this, Convert(Value));

    public class Nested { }
}

public class Base<T> { }

public class Derived : Base<int> { }
