// Stand-in for the game (RoR2.Projectile) and its MMHOOK hooks (On.*): projectiles and their
// visuals. A projectile's Start spawns its ghost (the visual), which goes with the projectile.
using UnityEngine;

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public ProjectileGhostController ghost;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        private void Start() => On.RoR2.Projectile.ProjectileController.start.Build(s => s.SpawnGhost())(this);

        private void SpawnGhost()
        {
            if (!ghostPrefab) return;
            GameObject g = Instantiate(ghostPrefab, transform.position, transform.rotation);
            g.SetActive(true);
            ghost = g.GetComponent<ProjectileGhostController>();
            if (ghost) ghost.projectileController = this;
        }

        private void OnDestroy() { if (ghost) Destroy(ghost.gameObject); }
    }

    public class ProjectileGhostController : MonoBehaviour
    {
        public ProjectileController projectileController;

        private void OnDisable() => On.RoR2.Projectile.ProjectileGhostController.onDisable.Build(s => { })(this);
    }

    public class BoomerangProjectile : MonoBehaviour
    {
        public bool isStunAndPierce;
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileController
    {
        public delegate void orig_Start(global::RoR2.Projectile.ProjectileController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Projectile.ProjectileController self);
        internal static readonly HookChain<orig_Start, hook_Start> start = new((o, h) => s => h(o, s));
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
    }

    public static class ProjectileGhostController
    {
        public delegate void orig_OnDisable(global::RoR2.Projectile.ProjectileGhostController self);
        public delegate void hook_OnDisable(orig_OnDisable orig, global::RoR2.Projectile.ProjectileGhostController self);
        internal static readonly HookChain<orig_OnDisable, hook_OnDisable> onDisable = new((o, h) => s => h(o, s));
        public static event hook_OnDisable OnDisable { add => onDisable.Add(value); remove => onDisable.Remove(value); }
    }
}
