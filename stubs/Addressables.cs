// Stand-in for Unity's Addressables: the game's assets by key, each a blank asset named after its key.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            if (!assets.TryGetValue(key, out var asset))
            {
                // An unknown key gives a new blank asset named after the key, where Addressables
                // fails the load.
                asset = assets[key] = (Object)Activator.CreateInstance(typeof(T));
                asset.name = key.ToString();
            }
            return new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>((T)asset);
        }
    }

    public class AssetReferenceT<TObject> where TObject : Object { }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}
