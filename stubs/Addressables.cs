// Stand-in for Unity Addressables, which does not run here: the game puts its assets under their
// keys, and a load gives the asset under the key it is asked for.
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's content, by key
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new AsyncOperationHandle<T>(key);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T> where T : Object
    {
        private readonly object key;

        internal AsyncOperationHandle(object key) => this.key = key;

        // Fails with KeyNotFoundException for a key that the game has not put an asset under
        public T WaitForCompletion() => (T)AddressableAssets.Addressables.assets[key];
    }
}
