using Pathfinding;
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Server-side pursue: each frame moves the destination of every follower entity that has a
/// <see cref="CombatFollowTarget"/> (added by <see cref="EntityMovement"/> on the server) to its target's position.
/// </summary>
public partial class CombatFollowControllerSystem : SystemBase
{
    protected override void OnUpdate()
    {
        using NativeArray<Entity> entities = EntityManager.GetAllEntities(Allocator.Temp);
        for (int i = 0; i < entities.Length; i++)
        {
            Entity entity = entities[i];
            if (!EntityManager.HasComponent<CombatFollowTarget>(entity) || !EntityManager.HasComponent<FollowerEntity>(entity))
                continue;

            var follow = EntityManager.GetComponentObject<CombatFollowTarget>(entity);
            if (follow.target == null)
                continue;

            EntityManager.GetComponentObject<FollowerEntity>(entity).destination = follow.target.position;
        }
    }
}
