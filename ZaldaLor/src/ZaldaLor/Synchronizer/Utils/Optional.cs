/*
 * Marks whether a value was supplied. default(Optional<T>) has HasValue false and Get returns
 * default(T), while the constructor sets HasValue even for null.
 */
namespace ZaldaLor.Synchronizer.Utils
{
    public struct Optional<T>
    {
        private readonly bool _hasValue;
        private readonly T _value;
        
        public Optional(T value)
        {
            _hasValue = true;
            _value = value;
        }

        public bool HasValue
        {
            get { return _hasValue; }
        }

        public T Get()
        {
            return _value;
        }
    }
}
