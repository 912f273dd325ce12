// Stand-in for the game's Main scene: the player, the phone with its home screen and apps, and a small world.
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleOneHost
{
    internal static class GameScene
    {
        /// <summary>
        /// Builds what the Main scene holds: a wall 4 m ahead of the camera and a floor under it,
        /// the player, GameInput, and the phone.
        /// </summary>
        public static void BuildMain()
        {
            var world = new GameObject("World");
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            wall.transform.SetParent(world.transform, false);
            wall.transform.position = new Vector3(0, 1.5f, 4.1f);
            wall.transform.localScale = new Vector3(8, 3, 0.2f);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.SetParent(world.transform, false);
            floor.transform.position = new Vector3(0, -0.05f, 2);
            floor.transform.localScale = new Vector3(8, 0.1f, 8);

            var goPlayer = new GameObject("Player");
            goPlayer.AddComponent<PlayerMovement>();
            var goCamera = new GameObject("PlayerCamera");
            goCamera.tag = "MainCamera";
            goCamera.transform.SetParent(goPlayer.transform, false);
            goCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
            goCamera.AddComponent<Camera>();
            goCamera.AddComponent<PlayerCamera>();
            goPlayer.AddComponent<Player>();

            var input = new GameObject("GameInput").AddComponent<GameInput>();
            input.exitListeners.Add(OnExit);

            BuildPhone();
        }

        private static void BuildPhone()
        {
            var goPhone = new GameObject("Phone");
            goPhone.AddComponent<Phone>();

            var goHome = new GameObject("HomeScreen");
            goHome.transform.SetParent(goPhone.transform, false);
            goHome.AddComponent<Canvas>().enabled = false;
            var home = goHome.AddComponent<HomeScreen>();
            var appIcons = new GameObject("AppIcons");
            appIcons.AddComponent<RectTransform>();
            appIcons.transform.SetParent(goHome.transform, false);
            home.appIconContainer = appIcons.transform;

            // The icon template: Button, Label (Text) and Mask/Image.
            var icon = new GameObject("AppIcon");
            icon.AddComponent<RectTransform>();
            icon.transform.SetParent(goHome.transform, false);
            icon.AddComponent<Button>();
            Child(icon, "Label").AddComponent<Text>();
            var mask = Child(icon, "Mask");
            mask.AddComponent<Mask>();
            mask.AddComponent<Image>();
            Child(mask, "Image").AddComponent<Image>();
            icon.SetActive(false);
            home.appIconPrefab = icon;
            home.GenerateAppIcon("Messages", "Messages Icon");

            var goApps = new GameObject("AppsCanvas");
            goApps.transform.SetParent(goPhone.transform, false);
            goApps.AddComponent<Canvas>().enabled = false;

            // The app the mod clones, built as the game's apps are: Container with Topbar/Title,
            // Details/Instruction, Scroll View and Background.
            var goApp = new GameObject("ProductManagerApp");
            goApp.AddComponent<RectTransform>();
            goApp.transform.SetParent(goApps.transform, false);
            var container = Child(goApp, "Container");
            Child(Child(container, "Topbar"), "Title").AddComponent<Text>().text = "Products";
            Child(Child(container, "Details"), "Instruction").AddComponent<Text>().text = "Select a product";
            var scrollView = Child(container, "Scroll View");
            scrollView.AddComponent<ScrollRect>();
            Child(Child(scrollView, "Viewport"), "Content");
            Child(container, "Background").AddComponent<Image>();
            goApp.AddComponent<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>();
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Opening shows the home screen and frees the mouse; closing hides the phone and gives back
        /// look and movement.
        /// </summary>
        public static void SetPhoneOpen(bool open)
        {
            var phone = PlayerSingleton<Phone>.instance;
            var camera = PlayerSingleton<PlayerCamera>.instance;
            phone.IsOpen = open;
            GameObject.Find("HomeScreen").GetComponent<Canvas>().enabled = open;
            GameObject.Find("AppsCanvas").GetComponent<Canvas>().enabled = false;
            camera.SetCanLook(!open);
            if (open)
            {
                camera.FreeMouse();
            }
            else
            {
                camera.LockMouse();
            }
            PlayerSingleton<PlayerMovement>.instance.CanMove = !open;
            Program.Log(open ? "phone opened" : "phone closed");
        }

        /// <summary>
        /// The phone's back: an open app goes back to the home screen, else the phone closes.
        /// </summary>
        private static void OnExit(ExitType type)
        {
            var phone = PlayerSingleton<Phone>.instance;
            if (phone == null || !phone.IsOpen)
            {
                return;
            }
            var apps = GameObject.Find("AppsCanvas").GetComponent<Canvas>();
            if (apps.enabled)
            {
                apps.enabled = false;
                GameObject.Find("HomeScreen").GetComponent<Canvas>().enabled = true;
                Program.Log("phone: back to the home screen");
            }
            else
            {
                SetPhoneOpen(false);
            }
        }
    }
}
