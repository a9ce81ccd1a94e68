using QuaroMex.Adapters.Storage;
using PelneTia.Lib.Common;

namespace PelneTia
{
    /// <summary>
    /// Thin wrapper over encrypted registry storage; reads and writes go straight to the store
    /// without caching.
    /// </summary>
    public class Settings
    {
        private readonly EncryptedRegistrySettings store;

        public Settings( EncryptedRegistrySettings store )
        {
            this.store = store;
        }

        public object Get( string key )
        {
            return store.Get( key );
        }

        public void Set( string key, object value )
        {
            store.Set( key, value );
        }
    }
}
