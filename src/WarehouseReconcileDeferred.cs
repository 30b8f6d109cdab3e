/*
 * Holds two managers until a Unity coroutine started from Start passes them once to
 * WarehouseData.ReconcileStoredCache.
 */
using System.Collections;
using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Game;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using UnityEngine;

namespace GameplayPP {
    // Runs the warehouse stored-cache reconcile 10s after start, then destroys its game object.
    public class WarehouseReconcileDeferred : MonoBehaviour {
        /// <summary>
        /// Both fields are read only when the coroutine resumes, so they can be assigned any time
        /// before the delay ends.
        /// </summary>
        public IProductsManager ProductsManager;
        public IEntitiesManager EntitiesManager;

        void Start() {
            StartCoroutine(Run());
        }

        IEnumerator Run() {
            // WaitForSeconds counts scaled time, so a timeScale of zero holds off the reconcile.
            yield return new WaitForSeconds(10f);
            WarehouseData.ReconcileStoredCache(ProductsManager, EntitiesManager);
            // Destroying the whole game object, and not only this component, removes the helper
            // after its single run.
            Destroy(gameObject);
        }
    }
}
