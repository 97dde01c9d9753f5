// Stand-in for the game (RoR2): the application object, pause state, the run and the local user.
// RoR2Application's Awake is the game's boot: it loads the content catalogs and makes the local user.
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }
        public static event Action onUpdate;
        public static event Action onLateUpdate;
        public Canvas mainCanvas;

        /// <summary>
        /// Loading finishes inside Awake here, so loadFinished is already true when Awake returns;
        /// in the game, content loads over many frames after boot and loadFinished turns true only
        /// at the end.
        /// </summary>
        private void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            GameContent.Load();
            LocalUserManager.AddLocalUser();
            loadFinished = true;
        }

        private void Update() => onUpdate?.Invoke();
        private void LateUpdate() => onLateUpdate?.Invoke();
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        private void OnEnable() => instance = this;

        /// <summary>Makes the local player's master and spawns its body, as the run does for each player.</summary>
        public CharacterBody SpawnLocalPlayer(string bodyName, Vector3 position)
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            var masterObject = new GameObject("PlayerMaster");
            masterObject.transform.SetParent(transform);
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            masterObject.AddComponent<NetworkUser>().localUser = user;
            user.cachedMasterController = masterObject.AddComponent<PlayerCharacterMasterController>();
            user.cachedMasterController.networkUser = masterObject.GetComponent<NetworkUser>();
            if (!user.cameraRigController) user.cameraRigController = new GameObject("Main Camera Rig").AddComponent<CameraRigController>();
            return master.SpawnBody(position, Quaternion.identity);
        }
        private void OnDisable() { if (instance == this) instance = null; }
    }

    public class LocalUser
    {
        public MPEventSystem eventSystem;
        public Rewired.Player inputPlayer = new Rewired.Player();
        public CameraRigController cameraRigController;
        public PlayerCharacterMasterController cachedMasterController;
        public CharacterMaster cachedMaster => cachedMasterController ? cachedMasterController.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        internal static void AddLocalUser()
        {
            var es = new GameObject("MPEventSystem Player0").AddComponent<MPEventSystem>();
            DontDestroyOnLoad(es.gameObject);
            users.Add(new LocalUser { eventSystem = es });
        }

        private static void DontDestroyOnLoad(UnityEngine.Object o) => UnityEngine.Object.DontDestroyOnLoad(o);
    }
}

namespace RoR2.ConVar
{
    public class IntConVar
    {
        public int value;
        public IntConVar(int value) { this.value = value; }
    }
}
