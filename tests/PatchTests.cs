/*
 * Covers challenges fed by patched game code: Void Fiend's corruption state age, Engineer's
 * scanner on distinct stages, Rex's pings of allies, and the watcher that swaps a duller texture
 * onto Bandit's plagued cape material.
 */
using System.Reflection;
using EntityStates.VoidSurvivor.CorruptMode;
using RoR2;
using UnityEngine;
using Xunit;

namespace ChallengingUnlocks.Tests
{
    public class PatchTests
    {
        public PatchTests() { Game.Start(); }

        /// <summary>
        /// Names the current scene, makes sure the body has an EquipmentSlot bound to it with the
        /// given ready state, then fires the scanner.
        /// </summary>
        static void Scan(Player p, string scene, bool ready = true)
        {
            SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = scene };
            var slot = p.body.GetComponent<EquipmentSlot>() ?? p.body.gameObject.AddComponent<EquipmentSlot>();
            slot.characterBody = p.body;
            slot.ready = ready;
            slot.FireScanner();
        }

        [Fact]
        public void ACorruptionStateSixtySecondsOldGrantsVoidFiendOnce()
        {
            var fiend = Game.Join("VoidSurvivorBody");
            var machine = fiend.body.gameObject.AddComponent<EntityStateMachine>();
            var state = new CorruptMode();
            machine.SetState(state);
            // With fixedAge set directly, 59 seconds grants nothing and 60 grants. The repeated
            // FixedUpdate at 60 must not grant a second time.
            state.fixedAge = 59f;
            state.FixedUpdate();
            Assert.False(fiend.Has("EvrotorNoirVoidfiend"));
            state.fixedAge = 60f;
            state.FixedUpdate();
            state.FixedUpdate();
            Assert.True(fiend.Has("EvrotorNoirVoidfiend"));
            Assert.Single(AchievementManager.grants);
        }

        [Fact]
        public void ScansOnThreeStagesGrantEngineerAndFailedOrRepeatedOnesDoNot()
        {
            var engi = Game.Join("EngiBody");
            // A repeated stage counts once and an unready scan not at all, so only golemplains
            // counts before the check. Ready scans on goolake and frozenwall then make three
            // distinct stages.
            Scan(engi, "golemplains");
            Scan(engi, "golemplains");
            Scan(engi, "goolake", ready: false);
            Assert.False(engi.Has("EvrotorNoirEngi"));
            Scan(engi, "goolake");
            Scan(engi, "frozenwall");
            Assert.True(engi.Has("EvrotorNoirEngi"));
        }

        [Fact]
        public void PingsOfAlliesDoNotCount()
        {
            var rex = Game.Join("TreebotBody");
            var pinger = rex.master.gameObject.AddComponent<PingerController>();
            for (int i = 0; i < 30; i++)
                pinger.CmdPing(new PingerController.PingInfo { targetGameObject = Game.Spawn("Drone1Body").gameObject });
            Assert.False(rex.Has("EvrotorNoirRex"));
        }

        [Fact]
        public void DullerCapeKeepsItsTextureOnPlaguedOnly()
        {
            var bundle = DullerBanditCape.DullerBanditCapeMain.assetBundle;
            var model = BodyCatalog.FindBodyPrefab("Bandit2Body").GetComponent<ModelLocator>().modelTransform;
            var watcher = model.GetComponent<DullerCapeWatcher>();
            Assert.NotNull(watcher);
            int mainTex = Shader.PropertyToID("_MainTex");
            // Only a material whose name matches the plagued cape, here with the runtime
            // "(Instance)" suffix, and which already has a main texture, gets the bundle's dull
            // texture.
            var plagued = new Material { name = "matBandit2AltSkinHallowBody (Instance)" };
            plagued.SetTexture(mainTex, new Texture2D(2, 2, TextureFormat.RGBA32, false));
            var other = new Material { name = "matBandit2" };
            other.SetTexture(mainTex, null);
            var untextured = new Material { name = "matBandit2AltSkinHallowBody" };
            model.gameObject.AddComponent<SkinnedMeshRenderer>().sharedMaterial = plagued;
            foreach (var m in new[] { other, untextured })
            {
                var part = new GameObject("Cape");
                part.transform.SetParent(model);
                part.AddComponent<SkinnedMeshRenderer>().sharedMaterial = m;
            }
            // LateUpdate is private, so it is called once through reflection over the model and
            // its child renderers.
            typeof(DullerCapeWatcher).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(watcher, null);
            Assert.Same(bundle.assets["texBanditAltSkinDiffuseMergedDull"], plagued.GetTexture(mainTex));
            Assert.Null(other.GetTexture(mainTex));
            // The material with the plagued name but no texture is left without one.
            Assert.Null(untextured.GetTexture(mainTex));
        }
    }
}
