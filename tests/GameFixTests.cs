/*
 * Checks the mod's changes to the game's own behaviour by driving the game through Host and Engine
 * and asserting on what results. It covers a barrier flash that is sent to other players but never
 * spawned locally, camera aim rays taken from the local player's aim, content packs that load only
 * their listed asset types, and a focus guard that clears stale or hidden UI selections during a
 * run. Most tests start with Host.Fresh, which boots the game and plug-in once and lets 11 seconds
 * pass so earlier timing windows have expired. Each test destroys the scene objects it built so
 * the next one starts from an empty scene.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace VRMod.Tests
{
    public class GameFixTests
    {
        [Fact]
        public void EclipseLiteFlashIsTransmittedButNotSpawnedLocally()
        {
            Host.Fresh();
            GameObject flash = CharacterBody.CommonAssets.barrierOnCooldownPrefab;
            EffectIndex index = EffectCatalog.FindEffectIndexFromPrefab(flash);
            // Clearing the record of transmitted effects first means the sequence comparison below
            // sees only what this test sends.
            EffectManager.transmitted.Clear();
            // The two calls differ only in the transmit flag. Together they must leave exactly one
            // transmitted entry, the flash's index, and no local copy.
            EffectManager.SpawnEffect(flash, new EffectData(), true);
            EffectManager.SpawnEffect(flash, new EffectData(), false);
            // Unity names an instantiated copy after its prefab with "(Clone)" appended, so
            // finding nothing means neither call spawned the flash here.
            Assert.Null(GameObject.Find(flash.name + "(Clone)"));
            Assert.Equal(new[] { index }, EffectManager.transmitted.Select(t => t.index));
            // The effect one catalog index past the flash must still spawn normally, which shows
            // the suppression is limited to the flash. The test expects that effect to be
            // OmniImpactVFX.
            EffectManager.SpawnEffect(EffectCatalog.GetEffectDef(index + 1).prefab, new EffectData(), false);
            GameObject other = GameObject.Find("OmniImpactVFX(Clone)");
            Assert.NotNull(other);
            // Removed so later tests searching for clones do not find it.
            Object.Destroy(other);
        }

        /// <summary>
        /// Collects every object SpawnBody creates, so a test can destroy them together with
        /// made.ForEach(Object.Destroy).
        /// </summary>
        private static readonly List<GameObject> made = new List<GameObject>();

        // A player's body spawned by its master, aiming from 1,2,3, and a camera rig at 0,10,0 following it.
        private static CharacterBody SpawnBody()
        {
            // The body carries the input bank and equipment slot whose aim rays the camera-ray
            // test reads.
            var prefab = new GameObject("Body", typeof(CharacterBody), typeof(InputBankTest), typeof(EquipmentSlot));
            prefab.SetActive(false);
            // PlayerCharacterMasterController on the master lets a test later make this master the
            // local user's controller.
            var master = new GameObject("Master", typeof(CharacterMaster), typeof(PlayerCharacterMasterController));
            master.GetComponent<CharacterMaster>().bodyPrefab = prefab;
            CharacterBody body = master.GetComponent<CharacterMaster>().SpawnBody(Vector3.zero, Quaternion.identity);
            // The aim origin (1,2,3) and the camera position (0,10,0) differ, so a ray's origin
            // shows which of the two sources produced it.
            body.inputBank.aimOrigin = new Vector3(1, 2, 3);
            body.inputBank.aimDirection = Vector3.right;
            var rig = new GameObject("Rig").AddComponent<CameraRigController>();
            rig.target = body.gameObject;
            rig.sceneCam = new GameObject("Camera").AddComponent<UnityEngine.Camera>();
            rig.sceneCam.transform.position = new Vector3(0, 10, 0);
            made.AddRange(new[] { prefab, master, body.gameObject, rig.sceneCam.gameObject, rig.gameObject });
            return body;
        }

        [Fact]
        public void LocalBodyCameraAimRayIsTheAimRayOthersKeepTheCameraRay()
        {
            Host.Fresh();
            CharacterBody local = SpawnBody(), other = SpawnBody();
            // Only the first body's master becomes the local user's controller, so that body
            // counts as local and the second does not.
            LocalUserManager.GetFirstLocalUser().cachedMasterController = local.master.GetComponent<PlayerCharacterMasterController>();
            foreach (CharacterBody body in new[] { local, other })
            {
                var state = new BaseState { gameObject = body.gameObject };
                // Three ray sources are checked: the state's camera aim ray with and without a
                // muzzle name, and the equipment slot's ray. The local body must report its aim
                // origin 1,2,3, and the other body the camera's 0,10,0.
                foreach (var info in new[] { state.GetCameraAimRay(), state.GetCameraAimRay("Muzzle"), body.equipmentSlot.GetCameraAimRay() })
                    Assert.Equal(body == local ? new Vector3(1, 2, 3) : new Vector3(0, 10, 0), info.ray.origin);
            }
            LocalUserManager.GetFirstLocalUser().cachedMasterController = null;
            // Object.Destroy is deferred to the end of the frame, so the following Step is what
            // actually removes the objects before the next test.
            made.ForEach(Object.Destroy);
            Engine.Step();
        }

        [Fact]
        public void ContentPacksLoadOnlyTheirExplicitTypes()
        {
            // Start instead of Fresh: the plug-in only needs to be booted, with no time passed.
            Host.Start();
            var helper = new AddressablesLoadHelper();
            helper.additionalTypes.Add("itemDefs"); // the game's own check would load it too
            // Pack a lists only bodyPrefabs and pack b lists nothing. Each load is an enumerator,
            // driven to completion by calling MoveNext until it returns false.
            foreach (var pack in new[] { new ContentPack { identifier = "a", loadOnlyExplicitTypes = new List<string> { "bodyPrefabs" } }, new ContentPack { identifier = "b" } })
                for (var load = helper.AddContentPackLoadOperationWithYields(pack); load.MoveNext();) { }
            // Pack a must load only a/bodyPrefabs even though itemDefs was added to the helper's
            // additional types. Pack b, with no explicit list, must load every content type in
            // order.
            Assert.Equal(new[] { "a/bodyPrefabs" }.Concat(AddressablesLoadHelper.contentTypes.Select(t => "b/" + t)), helper.loaded);
            // Read from the BepInEx log file rather than Host's in-memory Log list.
            Assert.Contains("(1 load check(s) redirected)", File.ReadAllText(BepInEx.Paths.LogFilePath));
        }

        /// <summary>
        /// The first local user's event system, where selections are set and read back.
        /// </summary>
        private static MPEventSystem Events => LocalUserManager.GetFirstLocalUser().eventSystem;

        /// <summary>
        /// Creates a child named Button by default. Passing false keeps its local transform rather
        /// than its world position.
        /// </summary>
        private static GameObject Under(GameObject parent, string name = "Button")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        // Selects sel, lets the guard check, and tells whether the selection is still there.
        private static bool Kept(GameObject sel)
        {
            Events.SetSelectedGameObject(sel);
            // 0.3 s is longer than the 0.25 s between guard checks, so at least one check runs
            // before the selection is read.
            Engine.Step(0.3f);
            return Events.currentSelectedGameObject == sel;
        }

        [Fact]
        public void StalePauseScreenSelectionIsClearedInARunUnlessPaused()
        {
            Host.Fresh();
            // A Run object puts the game in a run, the only state in which the guard is expected
            // to act.
            var run = new GameObject("Run").AddComponent<Run>();
            // A button under a PauseScreenController with no pause in effect is a stale selection,
            // so it must be cleared.
            GameObject button = Under(new GameObject("PauseMenu", typeof(PauseScreenController)));
            Assert.False(Kept(button));
            // Re-selecting and stepping only 0.1 s keeps the selection, which shows the guard
            // checks on an interval rather than every frame.
            Events.SetSelectedGameObject(button);
            Engine.Step(0.1f); // within 0.25 s of the last check
            Assert.Same(button, Events.currentSelectedGameObject);
            // While paused, the pause screen is real and its selection stays.
            PauseManager.isPaused = true;
            Assert.True(Kept(button));
            PauseManager.isPaused = false;
            // Destroying the run and stepping one frame leaves no run, after which the guard
            // leaves the same selection alone.
            Object.Destroy(run.gameObject);
            Engine.Step();
            Assert.True(Kept(button)); // not in a run
            Object.Destroy(button.transform.parent.gameObject);
        }

        [Fact]
        public void FocusGuardClearsSettingsHudAndInactiveKeepsPickersAndCursorUse()
        {
            Host.Fresh();
            // The run, a HUD and an ordinary "Gameplay UI" parent set up the cases. Selections
            // under a settings panel clone, directly under the HUD, or on an inactive object are
            // cleared. One under the gameplay parent stays.
            var run = new GameObject("Run").AddComponent<Run>();
            var hud = new GameObject("HUD", typeof(HUD));
            var gameplay = new GameObject("Gameplay UI");
            GameObject inactive = Under(gameplay);
            inactive.SetActive(false);
            Assert.False(Kept(Under(new GameObject("SettingsPanel (Clone)"))));
            Assert.False(Kept(Under(hud)));
            Assert.False(Kept(inactive));
            Assert.True(Kept(Under(gameplay)));
            // Children of the pickup and remote drone picker panels are kept even though those
            // panels sit under the HUD.
            GameObject picker = Under(hud, "Picker"), drones = Under(hud, "Drones");
            picker.AddComponent<PickupPickerPanel>();
            drones.AddComponent<RemoteOperationDronePickerPanel>();
            Assert.True(Kept(Under(picker)));
            Assert.True(Kept(Under(drones)));
            // A nonzero cursorOpenerCount keeps even a plain HUD selection. It is set back to zero
            // so later tests start without an open cursor.
            Events.cursorOpenerCount = 1;
            Assert.True(Kept(Under(hud)));
            Events.cursorOpenerCount = 0;
            Events.SetSelectedGameObject(null);
            foreach (var go in new[] { run.gameObject, hud, gameplay }) Object.Destroy(go);
            Engine.Step();
        }
    }
}
