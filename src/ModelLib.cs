using UnityEngine;

namespace WelraTo
{
    // Loader of the imported models (Starship and the tower from Rocket.blend, the community
    // Cybertruck and Tesla Bot with its Mixamo clips; credits in HUD.Menus). The art lives in
    // Resources/Models and does not ship with the sources: where it is missing each model is a
    // plain placeholder built from Kit pieces that keeps the same pivots and names.
    public static class ModelLib
    {
        /// Shared Starship steel (debris, interceptor and the placeholders).
        public static Material StainlessSteel => Surf.Steel;

        /// Starship's upper stage: pivot at the engine base, nose along +Y, `height` tall. The
        /// root has no renderer (the map adds a TrailRenderer there) and keeps scale one, since
        /// callers scale it.
        public static GameObject StarshipUpper(Transform parent, float height)
        {
            var root = new GameObject("StarshipUpper");
            root.transform.SetParent(parent, false);
            if (Art("Models/StarshipUpper", root.transform, height) != null) return root;
            float r = height * 0.09f;
            Kit.Cyl(root.transform, Vector3.zero, r, height * 0.8f, StainlessSteel);
            Kit.Cone(root.transform, new Vector3(0, height * 0.8f, 0), r, height * 0.2f, StainlessSteel);
            return root;
        }

        /// The launch tower, `height` tall, with Mechazilla attached and initialised. Its
        /// carriage, booster and ship pivots are direct children of the root (TowerOutline tells
        /// them from the static tower that way); the arms hang under the carriage. Mechazilla
        /// shows and hides the booster and ship itself, so `stack` is an empty direct child:
        /// the callers' toggles of it must not fight Mechazilla's.
        public static GameObject TowerWithStack(Transform parent, float height, out Transform stack)
        {
            var root = new GameObject("TowerModel");
            root.transform.SetParent(parent, false);
            stack = Kit.Node("Stack", root.transform).transform;
            Transform car, armL, armR, booster, ship;
            float s;
            var modelRot = Quaternion.identity;
            var art = Art("Models/MechazillaTower", root.transform, height);
            if (art != null && (car = Part(art, "Carriage")) && (armL = Part(art, "ArmL")) && (armR = Part(art, "ArmR"))
                && (booster = Part(art, "Booster")) && (ship = Part(art, "Ship")))
            {
                // The imported parts are reparented so they become direct children of the root.
                foreach (var p in new[] { car, booster, ship }) p.SetParent(root.transform, true);
                s = art.transform.localScale.y;
                modelRot = art.transform.localRotation;
            }
            else
            {
                if (art != null) Object.Destroy(art);
                // Mechazilla's model units: engine bases 50.8 below the booster pivot and 34.6
                // below the ship's, the carriage 51 above the booster grip and 10 below the
                // ship's. s makes the ship a quarter of the tower (10 m of 40).
                s = height * 0.25f / 69.2f;
                // The arm pivots stand 4.2 from the stack's axis, so a ship swung 78° out sits
                // clear of the tower's base, where the High Bay trailer can reach it.
                float sx = -2.4f, tx = 3.0f, mount = height * 0.1f, rb = 0.9f;
                var steel = StainlessSteel;
                Kit.Box(root.transform, new Vector3(tx, height * 0.5f, 0), new Vector3(2.4f, height, 2.4f), Surf.HullDark);
                Kit.Box(root.transform, new Vector3(sx, mount * 0.5f, 0), new Vector3(3f, mount, 3f), Surf.Concrete);
                booster = Kit.Node("Booster", root.transform, new Vector3(sx, mount + 50.8f * s, 0)).transform;
                Kit.Cyl(booster, new Vector3(0, -50.8f * s, 0), rb, 101.6f * s, steel);
                ship = Kit.Node("Ship", root.transform, new Vector3(sx, mount + 136.2f * s, 0)).transform;
                StarshipUpper(ship, 69.2f * s).transform.localPosition = new Vector3(0, -34.6f * s, 0);
                // Rests with the arms 51 above a grip 6 below the booster's top.
                car = Kit.Node("Carriage", root.transform, new Vector3(tx - 1.2f, mount + 146.6f * s, 0)).transform;
                Kit.Box(car, Vector3.zero, new Vector3(0.6f, 1f, 2.8f), Surf.HullDark);
                // The arms reach from the tower face past the stack's axis; armL on -z opens
                // toward -z.
                float reach = tx - 1.2f - sx + rb;
                armL = Kit.Node("ArmL", car, new Vector3(0, 0, -(rb + 0.2f))).transform;
                armR = Kit.Node("ArmR", car, new Vector3(0, 0, rb + 0.2f)).transform;
                foreach (var a in new[] { armL, armR })
                    Kit.Box(a, new Vector3(-reach * 0.5f, 0, 0), new Vector3(reach, 0.5f, 0.25f), Surf.HullDark);
            }
            root.AddComponent<Mechazilla>().Init(car, armL, armR, booster, ship, s, modelRot);
            return root;
        }

        /// The truck, `length` long, centred on the root with its wheels on y = 0. The head
        /// glass material is named ct_head (the front) and each wheel is a pivot named wheel at
        /// its hub, so Cybertruck can orient the body and spin the wheels.
        public static GameObject Cybertruck(Transform parent, float length)
        {
            var root = new GameObject("Cybertruck");
            root.transform.SetParent(parent, false);
            if (Art("Models/Cybertruck", root.transform, length, true) != null) return root;
            var t = root.transform;
            float k = length / 4f;
            var head = Mats.Glass(new Color(0.85f, 0.9f, 1f), 0.95f, "ct_head");
            head.name = "ct_head";
            Kit.Box(t, new Vector3(0, 0.75f, 0) * k, new Vector3(1.56f, 0.7f, 4f) * k, StainlessSteel);
            Kit.Box(t, new Vector3(0, 1.32f, -0.1f) * k, new Vector3(1.5f, 0.45f, 2f) * k, StainlessSteel);
            Kit.Box(t, new Vector3(0, 0.95f, 2f) * k, new Vector3(1.5f, 0.08f, 0.04f) * k, head);
            foreach (float x in new[] { -0.72f, 0.72f })
                foreach (float z in new[] { -1.29f, 1.29f })
                {
                    var w = Kit.Node("wheel", t, new Vector3(x, 0.45f, z) * k).transform;
                    Kit.Cyl(w, new Vector3(0.15f, 0, 0) * k, 0.45f * k, 0.3f * k, Surf.Rubber, new Vector3(0, 0, 90));
                }
            return root;
        }

        /// The bot, `height` tall with its feet on y = 0, facing +Z. The placeholder's joints
        /// carry the Mixamo bone names the code-driven rig looks up.
        public static GameObject TeslaBot(Transform parent, float height)
        {
            var root = new GameObject("TeslaBotModel");
            root.transform.SetParent(parent, false);
            if (Art("Models/TeslaBot", root.transform, height) != null) return root;
            float k = height / 1.9f;
            var white = Mats.Lit(new Color(0.9f, 0.9f, 0.92f), 0.1f, 0.6f, null, "teslabot_white");
            var black = Mats.Lit(new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.8f, null, "teslabot_black");
            var spine = Kit.Node("mixamorig_Spine1", root.transform, new Vector3(0, 1f, 0) * k).transform;
            Kit.Box(spine, new Vector3(0, 0.28f, 0) * k, new Vector3(0.44f, 0.56f, 0.26f) * k, white);
            var neck = Kit.Node("mixamorig_Head", spine, new Vector3(0, 0.6f, 0) * k).transform;
            Kit.Box(neck, new Vector3(0, 0.13f, 0) * k, new Vector3(0.2f, 0.26f, 0.24f) * k, black);
            foreach (var side in new[] { "Left", "Right" })
            {
                float x = side == "Left" ? -1f : 1f;
                var up = Kit.Node("mixamorig_" + side + "UpLeg", root.transform, new Vector3(x * 0.11f, 0.95f, 0) * k).transform;
                Kit.Box(up, new Vector3(0, -0.23f, 0) * k, new Vector3(0.16f, 0.44f, 0.18f) * k, white);
                var leg = Kit.Node("mixamorig_" + side + "Leg", up, new Vector3(0, -0.47f, 0) * k).transform;
                Kit.Box(leg, new Vector3(0, -0.22f, 0) * k, new Vector3(0.14f, 0.44f, 0.16f) * k, white);
                Kit.Box(leg, new Vector3(0, -0.45f, 0.04f) * k, new Vector3(0.14f, 0.06f, 0.26f) * k, black);
                var arm = Kit.Node("mixamorig_" + side + "Arm", spine, new Vector3(x * 0.28f, 0.5f, 0) * k).transform;
                Kit.Box(arm, new Vector3(0, -0.15f, 0) * k, new Vector3(0.11f, 0.3f, 0.12f) * k, white);
                var fore = Kit.Node("mixamorig_" + side + "ForeArm", arm, new Vector3(0, -0.3f, 0) * k).transform;
                Kit.Box(fore, new Vector3(0, -0.15f, 0) * k, new Vector3(0.1f, 0.3f, 0.1f) * k, black);
            }
            return root;
        }

        /// A Mixamo locomotion clip ("idle", "walk", "run"), or null without the art: the bot
        /// then falls back to its code-driven rig.
        public static AnimationClip BotClip(string name) => Resources.Load<AnimationClip>("Models/TeslaBot@" + name);

        /// Instantiates Resources/<path> under root the way BuildingVisuals.CustomModel does:
        /// colliders stripped, scaled uniformly so its height (or horizontal length) is `size`,
        /// its base centred on the root. Null when the art is missing.
        static GameObject Art(string path, Transform root, float size, bool byLength = false)
        {
            var src = Resources.Load<GameObject>(path);
            if (src == null) return null;
            var inst = Object.Instantiate(src, root);
            foreach (var c in inst.GetComponentsInChildren<Collider>()) Object.Destroy(c);
            var rs = inst.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) return inst;
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            float along = byLength ? Mathf.Max(b.size.x, b.size.z) : b.size.y;
            inst.transform.localScale *= size * root.lossyScale.y / Mathf.Max(0.01f, along);
            // Bounds are in world space, so they are read again after the scale change.
            b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            inst.transform.position += root.position - new Vector3(b.center.x, b.min.y, b.center.z);
            return inst;
        }

        static Transform Part(GameObject art, string name)
        {
            foreach (var t in art.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
    }
}
