// Stand-in for the host game's entity views (namespace Mafi.Unity.Entities): the MonoBehaviour that shows an entity.
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using UnityEngine;

namespace Mafi.Unity.Entities
{
    public partial class EntityMb : MonoBehaviour
    {
        /// <summary>The entity this view shows, set by <see cref="Initialize"/>.</summary>
        public IEntity Entity { get; private set; }

        /// <summary>Called by the view factories once the view is made for the entity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(IEntity entity)
        {
            Entity = entity;
        }
    }
}
