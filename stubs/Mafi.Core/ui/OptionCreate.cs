// Stand-in for the host's Option<T>.Create (namespace Mafi): an option that is empty for null.
namespace Mafi
{
    public readonly partial struct Option<T>
    {
        public static Option<T> Create(T value) => new Option<T>(value);
    }
}
