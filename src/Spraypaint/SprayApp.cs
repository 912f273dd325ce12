/*
 * Phone app that lets the player place and remove decal sprays in the world. Create clones an
 * existing phone app as a template and rebuilds it into a scrolling four-column grid of the PNG
 * sprays found in the user data Spraypaint folder, then wires up the home screen icon. Update must
 * run every frame; it tracks whether the phone is open and drives the current mode. Modes change
 * only through changeMode, whose enter and exit handlers switch camera look, mouse lock, movement
 * and panel visibility. Placed decals live in the static sprayList and share one material per
 * spray from sprayMaterials, which LoadSaveData and doLoad also use to restore sprays by material
 * name.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Color = UnityEngine.Color;
using Delegate = Il2CppSystem.Delegate;
using Exception = System.Exception;
using HideFlags = UnityEngine.HideFlags;
using IntPtr = System.IntPtr;
using Type = System.Type;

using Il2CppScheduleOne;
using Shader = UnityEngine.Shader;
using Il2CppSystemException = Il2CppSystem.Exception;
using Action = System.Action;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine.Rendering.Universal;
using Il2CppScheduleOne.Vehicles;
using Random = UnityEngine.Random;
using Il2CppScheduleOne.UI.Phone;

namespace Spraypaint
{
    public class SprayApp
    {
        /// <summary>
        /// Set by Create and cleared by Cleanup. updatePlacement reads the active spray's material
        /// and sprite through it.
        /// </summary>
        public static SprayApp instance = null;

        /// <summary>
        /// Maximum distance, in world units, for aiming a new spray and for highlighting an
        /// existing one.
        /// </summary>
        private const float MAX_RANGE = 8;

        /// <summary>
        /// Path of a text save to restore. While it is non-null, Update counts
        /// deferredLoadCountdown down every frame and calls doLoad when the count reaches zero.
        /// </summary>
        public static string loadPath;
        /// <summary>
        /// The count is decremented before it is tested, so the default of 10 runs doLoad on the
        /// tenth Update that sees loadPath set.
        /// </summary>
        public static int deferredLoadCountdown = 10;

        private GameObject appsCanvas;
        private GameObject homeScreen;
        private GameObject canvas;
        private GameObject appIcon;
        private GameObject goMainView;
        private GameObject goSprayPreview;
        /// <summary>
        /// Existing spray currently highlighted by updateSpraySelect. While it is highlighted, it
        /// shows removalMaterial and its own material is held in cachedRemovalMaterial.
        /// </summary>
        private GameObject selectedGO = null;
        private GameObject goEraseButton;

        /// <summary>
        /// Every decal that has been placed or loaded; updateSpraySelect scans this list each
        /// frame.
        /// </summary>
        public static List<GameObject> sprayList = new List<GameObject>();
        /// <summary>
        /// One shared material per spray sprite, in the same order as spraySprites and named after
        /// the sprite's file. Index i therefore pairs sprite i with material i, and the loaders
        /// find materials by name.
        /// </summary>
        public static List<Material> sprayMaterials = new List<Material>();
        /// <summary>
        /// Looked up by shader name when the class is first used, and again in
        /// PreloadSprayMaterials.
        /// </summary>
        public static Shader decalShader = Shader.Find("Shader Graphs/Tyler Decal");

        private AudioClip acSpray;
        private AudioClip acRemove;

        private Image imgBackground;
        private Text txtHeading;
        private Button appButton;

        public Sprite activeSpraySprite;
        public Material activeSprayMaterial;
        public Material removalMaterial;
        public Material cachedRemovalMaterial;

        /// <summary>
        /// Distance along the surface normal at which the preview decal is held off the surface; it
        /// is also added to the projection depth.
        /// </summary>
        private float bias = 0.025f;

        public Transform container;
        public bool appActive = false;   // Is it visible?
        public enum Mode
        {
            SELECTION,
            PLACEMENT,
            REMOVAL
        }
        public Mode mode = Mode.SELECTION;

        /// <summary>
        /// sprayOrient is eased each frame toward the surface-facing orientation. sprayRoll, in
        /// degrees and kept within -180..180, turns the decal around its forward axis. The scroll
        /// wheel clamps sprayScale to 0.2..2, and mirrorX flips the texture horizontally.
        /// </summary>
        private Quaternion sprayOrient = Quaternion.identity;
        private float sprayRoll = 0.0f;
        private float sprayScale = 1.0f;
        private bool mirrorX = false;

        /// <summary>
        /// Set by changeMode and cleared at the end of Update. While it is set, updatePlacement
        /// ignores the scroll wheel and the mouse release that would otherwise place a spray.
        /// </summary>
        private bool changedModesThisFrame = false;

        public static Sprite[] spraySprites;

        /// <summary>
        /// Called when the game is loaded.
        /// </summary>
        public bool Create()
        {
            MelonLogger.Msg("Creating SprayApp");
            instance = this;

            // If any of the three phone objects is missing, Create returns false without building
            // anything, although instance has already been set to this object.
            var appIcons = GameObject.Find("AppIcons");
            if (appIcons == null)
            {
                MelonLogger.Warning("Couldn't find AppIcons GameObject");
                return false;
            }

            homeScreen = GameObject.Find("HomeScreen");
            if (homeScreen == null)
            {
                MelonLogger.Warning("Couldn't find HomeScreen GameObject");
                return false;
            }

            appsCanvas = GameObject.Find("AppsCanvas");
            if (appsCanvas == null)
            {
                MelonLogger.Warning("Couldn't find AppsCanvas GameObject");
                return false;
            }

            var buttonColor = new ColorBlock();
            {
                buttonColor.normalColor = new Color(0.25f, 0.25f, 0.25f, 0.1f);
                buttonColor.highlightedColor = new Color(0.25f, 0.275f, 0.35f, 0.3f);
                buttonColor.pressedColor = new Color(0.5f, 0.5f, 0.5f, 0.4f);
                buttonColor.selectedColor = new Color(0.5f, 0.5f, 0.5f, 0.3f);
                buttonColor.fadeDuration = 0.1f;
                buttonColor.colorMultiplier = 1.0f;
            }

            // Tweak the app template:
            var originalApp = appsCanvas.transform.FindChild("ProductManagerApp").gameObject;

            // Create a new app based on the template:
            canvas = GameObject.Instantiate(originalApp.gameObject, appsCanvas.transform);

            // The cloned app's component and object are renamed; the rest of the template is
            // stripped and rebuilt below.
            var appScript = canvas.GetComponent<Il2CppScheduleOne.UI.App<Il2CppScheduleOne.UI.Phone.ProductManagerApp.ProductManagerApp>>();
            appScript.AppName = "Sprays App";
            canvas.name = "SpraysApp";

            // Resetting the local transform puts the clone exactly where the template sat under
            // AppsCanvas.
            canvas.transform.localPosition = new Vector3(0, 0, 0);
            canvas.transform.localScale = new Vector3(1, 1, 1);
            canvas.transform.localRotation = Quaternion.identity;

            // Home screen icon:
            {
                // The icon used is whichever object is the last child of AppIcons when Create
                // runs. Its label, image and click handler are replaced.
                appIcon = appIcons.transform.GetChild(appIcons.transform.childCount - 1).gameObject;
                appIcon.transform.FindChild("Label").gameObject.GetComponent<Text>().text = "Sprays";
                var icon = Common.LoadTexture("Spraypaint.app_icon.png");
                var imageComponent = appIcon.transform.FindChild("Mask").GetChild(0).GetComponent<Image>();
                imageComponent.sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f));

                // Enabling the button:
                appButton = appIcon.GetComponent<Button>();
                appButton.onClick.AddListener((Action)(() => onHomeScreenBtnClick()));
            }

            container = canvas.transform.FindChild("Container");

            // Title heading:
            {
                txtHeading = container.Find("Topbar").Find("Title").GetComponent<Text>();
                txtHeading.text = "Sprays";
            }

            // Details pane
            {
                var details = container.FindChild("Details");
                var instruction = details.FindChild("Instruction");
                instruction.GetComponent<Text>().text = "Click a spray to see it in detail";
                // The template's instruction text is reworded and hidden; it is destroyed along
                // with the Details panel just below.
                instruction.gameObject.SetActive(false);
            }

            // DetachChildren moves the template's list items out of the Scroll View before it and
            // the Details panel are destroyed.
            container.FindChild("Scroll View").DetachChildren();
            GameObject.Destroy(container.FindChild("Scroll View").gameObject);
            GameObject.Destroy(container.FindChild("Details").gameObject);

            GameObject background = container.FindChild("Background").gameObject;
            background.transform.SetAsFirstSibling();

            imgBackground = background.GetComponent<Image>();
            imgBackground.color = new UnityEngine.Color(0.1f, 0.1f, 0.1f, 0.75f); // 10% Grey

            background.SetActive(true);

            // Remove button:
            {
                // Eraser button whose click switches to REMOVAL. It is hidden during placement and
                // removal and shown again in selection.
                goEraseButton = new GameObject("Erase Button");
                goEraseButton.SetActive(true);

                var button = goEraseButton.AddComponent<Button>();
                button.onClick.AddListener((Action)(() => changeMode(Mode.REMOVAL)));
                button.colors = buttonColor;

                var rectTransform = goEraseButton.AddComponent<RectTransform>();
                rectTransform.SetParent(container, false);
                // Anchored on the left edge at 90% of the container's height, with a bottom-left
                // pivot, then moved 150 units down.
                rectTransform.anchorMin = new Vector2(0, 0.9f);
                rectTransform.anchorMax = new Vector2(0, 0.9f);
                rectTransform.pivot = new Vector2(0f, 0f);
                rectTransform.anchoredPosition = new Vector2(0.0f, -150);

                var image = Common.LoadEmbeddedSprite("Spraypaint.eraser.png");

                var imageComponent = goEraseButton.AddComponent<Image>();
                imageComponent.sprite = image;
            }

            // Scroll view:
            GameObject goScrollView;
            RectTransform rtScrollView;
            ScrollRect scrollRect;
            {
                // Builds the scroll hierarchy: Scroll View, a ScrollRect stretched over the
                // container and drawn just after the background; Viewport, clipped by RectMask2D
                // with the bottom 5% left free; Main View; and GridLayout, which is the
                // ScrollRect's content.
                goScrollView = new GameObject("Scroll View");
                rtScrollView = goScrollView.AddComponent<RectTransform>();
                rtScrollView.anchorMin = Vector2.zero;
                rtScrollView.anchorMax = Vector2.one;
                rtScrollView.anchoredPosition = Vector2.zero;
                rtScrollView.sizeDelta = Vector2.zero;
                rtScrollView.pivot = new Vector2(0.5f, 1.0f);
                rtScrollView.SetParent(container, false);
                rtScrollView.MoveAfterSibling(background.transform, true);

                scrollRect = goScrollView.AddComponent<ScrollRect>();
                scrollRect.inertia = true;
                scrollRect.horizontal = false;
                scrollRect.vertical = true;
                scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                scrollRect.scrollSensitivity = 10.0f;
            }

            // Viewport:
            RectTransform rtViewport;
            {
                var viewport = new GameObject("Viewport");
                rtViewport = viewport.AddComponent<RectTransform>();

                rtViewport.anchorMin = new Vector2(0.0f, 0.05f);
                rtViewport.anchorMax = Vector2.one;
                // With a zero sizeDelta, an anchoredPosition of (40, -40) shifts the whole
                // viewport 40 units right and 40 down instead of shrinking it.
                rtViewport.anchoredPosition = new Vector2(40, -40);
                rtViewport.pivot = new Vector2(0.5f, 1.0f);
                rtViewport.sizeDelta = Vector2.zero;
                viewport.AddComponent<CanvasRenderer>();
                viewport.AddComponent<RectMask2D>();

                rtViewport.SetParent(rtScrollView, false);
                scrollRect.viewport = rtViewport;
            }

            // Main view:
            RectTransform rtMainView;
            {
                goMainView = new GameObject("Main View");
                rtMainView = goMainView.AddComponent<RectTransform>();
                goMainView.AddComponent<CanvasRenderer>();
                rtMainView.anchorMin = Vector2.zero;
                rtMainView.anchorMax = Vector2.one;
                rtMainView.anchoredPosition = Vector2.zero;
                rtMainView.sizeDelta = Vector2.zero;
                rtMainView.pivot = new Vector2(0.5f, 1.0f);
                goMainView.SetActive(true);
                rtMainView.SetParent(scrollRect.viewport, false);
                rtMainView.SetAsFirstSibling();
            }

            // Inventory grid:
            RectTransform rtGridLayout;
            {
                var goGridLayout = new GameObject("GridLayout");
                goGridLayout.SetActive(true);
                rtGridLayout = goGridLayout.AddComponent<RectTransform>();
                var grid = goGridLayout.AddComponent<GridLayoutGroup>();
                var contentFitter = goGridLayout.AddComponent<ContentSizeFitter>();
                rtGridLayout.anchorMin = new Vector2(0.0f, 0.0f);
                rtGridLayout.anchorMax = new Vector2(1.0f, 1.0f);
                rtGridLayout.pivot = new Vector2(0.5f, 1.0f);
                rtGridLayout.anchoredPosition = Vector2.zero;
                scrollRect.content = rtGridLayout;
                rtGridLayout.SetParent(rtMainView, false);
                // The fitter sizes the grid to its preferred size, so the scroll range grows with
                // the number of rows. For example, 10 sprays at 4 per row make 3 rows: 3 × 256 + 2
                // × 10 = 788 units tall.
                contentFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                grid.cellSize = new Vector2(256, 256);
                grid.spacing = new Vector2(10, 10);
                grid.startCorner = GridLayoutGroup.Corner.UpperLeft;
                grid.childAlignment = TextAnchor.UpperLeft;
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = 4;

                rtMainView.gameObject.SetActive(true);
            }

            // Reuses a rounded-rectangle sprite the game has already loaded as each thumbnail's
            // background. It stays null if no sprite with that name is loaded.
            Sprite roundedSprite = Resources.FindObjectsOfTypeAll<Sprite>()
                .FirstOrDefault(x => x.name == "Rectangle_RoundedEdges");

            // Preload spray resources
            PreloadSprayMaterials();

            // Relies on PreloadSprayMaterials having filled sprayMaterials in the same order as
            // spraySprites. The first material becomes the active one before any thumbnail is
            // clicked.
            for (int i = 0; i < spraySprites.Length; i++)
            {
                Sprite sprite = spraySprites[i];
                Material mat = sprayMaterials[i];

                if (activeSprayMaterial == null)
                {
                    activeSprayMaterial = mat;
                }

                // Create background container
                var imgBackgroundThumb = new GameObject("SprayThumb_" + sprite.name + "_BG");
                imgBackgroundThumb.SetActive(true);
                var rtBackground = imgBackgroundThumb.AddComponent<RectTransform>();
                rtBackground.SetParent(rtGridLayout, false);

                if (imgBackgroundThumb.GetComponent<CanvasRenderer>() == null)
                {
                    imgBackgroundThumb.AddComponent<CanvasRenderer>();
                }
                var image = imgBackgroundThumb.AddComponent<Image>();
                image.type = Image.Type.Sliced;
                // Sliced drawing with a pixels-per-unit multiplier of 40 shrinks the sprite's
                // rounded borders relative to the 256-unit cell.
                image.pixelsPerUnitMultiplier = 40;
                image.color = new Color(90 / 255f, 90 / 255f, 90 / 255f);
                image.sprite = roundedSprite;

                var button = imgBackgroundThumb.AddComponent<Button>();
                // Each lambda captures its own per-iteration sprite and mat, so a click makes that
                // spray active and enters PLACEMENT.
                button.onClick.AddListener((Action)(() => {
                    activeSpraySprite = sprite;
                    activeSprayMaterial = mat;
                    changeMode(Mode.PLACEMENT);
                }));
                button.colors = buttonColor;

                // Create inner image object
                var imgImage = new GameObject("SprayThumb_" + sprite.name);
                var rtImage = imgImage.AddComponent<RectTransform>();
                rtImage.SetParent(rtBackground, false);
                rtImage.anchorMin = Vector2.zero;
                rtImage.anchorMax = Vector2.one;
                rtImage.sizeDelta = Vector2.zero;

                var innerImage = imgImage.AddComponent<Image>();
                innerImage.sprite = sprite;
                innerImage.preserveAspect = true;

                if (imgImage.GetComponent<CanvasRenderer>() == null)
                {
                    imgImage.AddComponent<CanvasRenderer>();
                }
            }

            // Highlight material that a spray shows while aimed at for removal. It has a red tint
            // and bias settings that differ from the spray materials, and updateSpraySelect copies
            // the target's texture into it.
            removalMaterial = new Material(decalShader);
            removalMaterial.SetFloat("_DecalMeshBiasType", 0f);
            removalMaterial.SetFloat("_DecalAngleFadeSupported", 0f);
            removalMaterial.SetFloat("_DecalMeshDepthBias", 1f);
            removalMaterial.color = new Color(1.0f, 0, 0);

            // The layouts are rebuilt innermost first, so each parent's layout sees its children's
            // final sizes.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rtGridLayout);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rtMainView);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rtViewport);
            LayoutRebuilder.ForceRebuildLayoutImmediate(rtScrollView);

            // Make it visible
            canvas.active = true;

            // Final
            acSpray = Common.LoadAudioClip("Spraypaint.spray.wav", "spray");
            // Either clip may be null if its resource fails to load; PlaySound then logs an error
            // instead of playing.
            acRemove = Common.LoadAudioClip("Spraypaint.remove.wav", "remove");

            return true;
        }

        /// <summary>
        /// Returns at once while spraySprites is set, so the files are read only once. Cleanup
        /// clears spraySprites, and the next call reloads the PNG files and fills the fresh
        /// sprayMaterials list.
        /// </summary>
        static public void PreloadSprayMaterials()
        {
            if (spraySprites != null)
            {
                return;
            }
            spraySprites = LoadUserSpraySprites();
            decalShader = Shader.Find("Shader Graphs/Tyler Decal");

            for (int i = 0; i < spraySprites.Length; i++)
            {
                Sprite sprite = spraySprites[i];

                // Each material takes the sprite's whole texture and the sprite's file name, the
                // same name that save data uses to find it again.
                Material mat = new Material(decalShader);
                mat.name = sprite.name;
                mat.SetTexture("_Base_Map", sprite.texture);
                mat.SetFloat("_DecalMeshBiasType", 1f);
                mat.SetFloat("_DecalAngleFadeSupported", 1f);
                mat.SetFloat("_DecalMeshDepthBias", -1f);
                mat.SetFloat("_DrawOrder", 10f);
                mat.color = new Color(1, 1, 1);
                sprayMaterials.Add(mat);
            }
        }

        /// <summary>
        /// Writes the index, name, type and description of every property of the material's shader
        /// to the log.
        /// </summary>
        static public void LogMaterialProperties(Material mat)
        {
            if (mat == null)
            {
                MelonLogger.Msg("Material is null");
                return;
            }

            var shader = mat.shader;
            int count = shader.GetPropertyCount();
            MelonLogger.Msg($"=== {mat.name} → {shader.name} has {count} properties ===");

            for (int i = 0; i < count; i++)
            {
                string name = shader.GetPropertyName(i);
                UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                string desc = shader.GetPropertyDescription(i);
                MelonLogger.Msg($"[{i}] {name} ({type}) – {desc}");
            }
        }

        /// <summary>
        /// Resets the static lists, the loaded sprites and instance, so the next
        /// PreloadSprayMaterials reloads sprays from disk and LoadSaveData accepts data again.
        /// </summary>
        static public void Cleanup()
        {
            MelonLogger.Msg("Cleaning up SprayApp");
            SprayApp.sprayList = new List<GameObject>();
            SprayApp.sprayMaterials = new List<Material>();
            SprayApp.spraySprites = null;
            SprayApp.sprayList = new List<GameObject>();
            SprayApp.sprayMaterials = new List<Material>();
            instance = null;
        }

        /// <summary>
        /// Does nothing if any sprays are already present, so repeated calls do not duplicate
        /// decals. Each entry becomes a projector at its saved pose, parented to whatever collider
        /// a short ray along its forward axis hits, so the spray follows that object.
        /// </summary>
        static public void LoadSaveData(List<SpraySaveData> saveData)
        {
            PreloadSprayMaterials();
            if (sprayList.Count > 0)
            {
                return;
            }

            foreach (SpraySaveData data in saveData)
            {
                string sprayName = data.sprayName;
                Vector3 position = data.position;
                Quaternion rotation = data.rotation;
                Vector3 scale = data.scale;

                GameObject goProjector = new GameObject("DecalProjector");
                goProjector.transform.position = position;
                goProjector.transform.rotation = rotation;

                Transform parentTransform = null;

                // The ray starts 0.1 units behind the decal and runs 2 units along its projection
                // direction. For a decal at (0,1,5) facing +Z, it runs from (0,1,4.9) to
                // (0,1,6.9).
                Vector3 rayOrigin = position - (goProjector.transform.forward * 0.1f);
                Vector3 rayDir = goProjector.transform.forward;
                float rayLength = 2.0f;

                if (Physics.Raycast(rayOrigin, rayDir, out RaycastHit hit, rayLength))
                {
                    parentTransform = hit.transform;
                }

                // worldPositionStays keeps the saved pose. With no hit, the parent is null and the
                // decal stays at the scene root.
                goProjector.transform.SetParent(parentTransform, true);
                goProjector.transform.position = position;

                var decal = goProjector.AddComponent<DecalProjector>();
                decal.size = scale;
                // A negative U scale mirrors the texture horizontally.
                decal.m_UVScale = new Vector2((data.mirror ? -1f : 1f), 1f);

                // The material is looked up by name, which is the PNG file name. If no loaded
                // sprite has the saved name, no material is assigned.
                foreach (var material in sprayMaterials)
                {
                    if (material.name == sprayName)
                    {
                        decal.material = material;
                        break;
                    }
                }
                sprayList.Add(goProjector);
            }
            MelonLogger.Msg("Loaded " + saveData.Count.ToString() + " sprays.");
        }

        /// <summary>
        /// Returns false when the back press was used up by returning from placement or removal to
        /// selection. Returns true when the caller should handle it.
        /// </summary>
        public bool handleBackButton()
        {
            if (mode == Mode.PLACEMENT || mode == Mode.REMOVAL)
            {
                changeMode(Mode.SELECTION);
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Runs the old mode's exit handler before the new mode's enter handler, then records the
        /// new mode; exit handlers therefore still see the old value in mode. Asking for the
        /// current mode does nothing, so enter handlers never run twice in a row.
        /// </summary>
        public void changeMode(Mode newMode)
        {
            if (newMode == mode)
            {
                return;
            }

            switch (mode)
            {
                case Mode.PLACEMENT:
                    onExitPlacement();
                    break;
                case Mode.SELECTION:
                    onExitSelection();
                    break;
                case Mode.REMOVAL:
                    onExitRemoval();
                    break;
                default:
                    break;
            }

            switch (newMode)
            {
                case Mode.PLACEMENT:
                    onEnterPlacement();
                    break;
                case Mode.SELECTION:
                    onEnterSelection();
                    break;
                case Mode.REMOVAL:
                    onEnterRemoval();
                    break;
                default:
                    break;
            }

            changedModesThisFrame = true;
            mode = newMode;
        }


        /// <summary>
        /// Gives camera look and movement back to the player and hides the grid while the app stays
        /// open. It then creates the preview decal that updatePlacement moves every frame.
        /// </summary>
        void onEnterPlacement()
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.instance;
            playerCamera.SetDoFActive(false, 0.75f);
            playerCamera.SetCanLook(true);
            playerCamera.LockMouse();

            goMainView.SetActive(false);
            imgBackground.color = new Color(0.1f, 0.1f, 0.1f, 0);

            PlayerSingleton<PlayerMovement>.instance.CanMove = true;

            goSprayPreview = CreateDecal(1.0f, 1.0f, activeSprayMaterial);
            goEraseButton.SetActive(false);

            txtHeading.text = "Left click: spray, Hold: rotate, Scroll: resize, Middle-click: remove, E: mirror";
        }

        /// <summary>
        /// Camera look and the mouse are released only while the phone is open. When Update forces
        /// SELECTION because the phone has closed, camera control is left as it is.
        /// </summary>
        void onEnterSelection()
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.instance;
            if (PlayerSingleton<Phone>.instance.IsOpen == true)
            {
                playerCamera.SetDoFActive(true, 0.5f);
                playerCamera.SetCanLook(false);
                playerCamera.FreeMouse();
            }
            goEraseButton.SetActive(true);
            goMainView.SetActive(true);
            imgBackground.color = new Color(0.1f, 0.1f, 0.1f, 0.5f);
            txtHeading.text = "Select a Spray";
        }

        /// <summary>
        /// Uses the same player control as placement. updateRemoval never moves the preview decal
        /// created here; it is the object that PlaySound attaches the removal sound to.
        /// </summary>
        void onEnterRemoval()
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.instance;
            playerCamera.SetDoFActive(false, 0.75f);
            playerCamera.SetCanLook(true);
            playerCamera.LockMouse();

            goMainView.SetActive(false);
            goEraseButton.SetActive(false);

            imgBackground.color = new Color(0.1f, 0.1f, 0.1f, 0);

            PlayerSingleton<PlayerMovement>.instance.CanMove = true;

            goSprayPreview = CreateDecal(1.0f, 1.0f, activeSprayMaterial);
            txtHeading.text = "Aim at spray to highlight. Left-click to remove.";
        }

        /// <summary>
        /// Shared by the placement and removal exits. It restores phone-style control only if the
        /// phone is still open, destroys the preview, and gives any highlighted spray back its own
        /// material at full fade.
        /// </summary>
        void onExitPlacement()
        {
            var playerCamera = PlayerSingleton<PlayerCamera>.instance;
            if (PlayerSingleton<Phone>.instance.IsOpen)
            {
                playerCamera.SetDoFActive(true, 0.75f);
                playerCamera.SetCanLook(false);
                playerCamera.FreeMouse();
                PlayerSingleton<PlayerMovement>.instance.CanMove = false;
            }

            goMainView.SetActive(true);
            imgBackground.color = new Color(0.1f, 0.1f, 0.1f, 0.75f); // 10% Grey

            UnityEngine.Object.Destroy(goSprayPreview);
            goSprayPreview = null;

            if (selectedGO)
            {
                var projector = selectedGO.GetComponent<DecalProjector>();
                projector.fadeFactor = 1.0f;
                projector.material = cachedRemovalMaterial;
                selectedGO = null;
            }
        }

        void onExitSelection()
        {
        }

        void onExitRemoval()
        {
            this.onExitPlacement();
        }

        /// <summary>
        /// Runs every frame in PLACEMENT. It aims the preview at whatever the camera looks at,
        /// orients and sizes it, and fits its projection depth to the surface. It also handles
        /// resize, place, mirror, roll and remove input.
        /// </summary>
        void updatePlacement()
        {
            var camera = PlayerSingleton<PlayerCamera>.instance;

            // Holding the left button freezes camera look, so the same mouse motion rolls the
            // spray instead (see the roll code near the end of the hit branch).
            if (Input.GetMouseButton(0)) // left click
            {
                camera.SetCanLook(false);
            }
            else
            {
                camera.SetCanLook(true);
            }

            Ray ray = new Ray(camera.transform.position, camera.transform.forward);

            // Casts up to MAX_RANGE along the view, ignoring the "Player" layer and layer 19.
            if (Physics.Raycast(ray, out RaycastHit hit, MAX_RANGE, ~(LayerMask.GetMask("Player") | 1 << 19)))
            {
                if (goSprayPreview == null)
                {
                    goSprayPreview = CreateDecal(1.0f, 1.0f, activeSprayMaterial);
                }

                // The preview is re-shown here because it is hidden on frames when the ray misses.
                goSprayPreview.active = true;

                // Current camera rotation
                Quaternion cameraRotation = camera.transform.rotation;

                // Target forward direction (projected)
                Vector3 camForward = cameraRotation * Vector3.forward;
                Vector3 targetForward = -hit.normal;

                // Calculate angle and rotation axis
                Vector3 rotationAxis = cameraRotation * Vector3.right;
                Vector3 up = cameraRotation * Vector3.up;
                float angle = Vector3.SignedAngle(camForward, targetForward, rotationAxis);

                Quaternion targetOrient;

                // If the normal is mostly vertical (y² > x² + z², as on floors and ceilings), the
                // camera rotation is pitched about its own right axis until its forward points
                // into the surface, so the decal keeps the view's heading. On steeper surfaces,
                // LookRotation faces straight into the surface with world up.
                if (hit.normal.y * hit.normal.y > (hit.normal.x * hit.normal.x) + (hit.normal.z * hit.normal.z))
                {
                    targetOrient = Quaternion.AngleAxis(angle, rotationAxis) * cameraRotation;
                }
                else
                {
                    targetOrient = Quaternion.LookRotation(-hit.normal);
                }
                var rollOrientation = Quaternion.AngleAxis(this.sprayRoll, Vector3.forward);
                // A Slerp factor of 0.95 covers 95% of the remaining turn each frame, a slight
                // smoothing. The roll is applied after the surface orientation, around the decal's
                // own forward axis.
                this.sprayOrient = Quaternion.Slerp(
                    this.sprayOrient,
                    targetOrient * rollOrientation,
                    0.95f);

                // The preview sits bias units (0.025) off the surface along the normal.
                goSprayPreview.transform.position = hit.point + hit.normal * bias;
                goSprayPreview.transform.rotation = this.sprayOrient;

                var projector = goSprayPreview.GetComponent<DecalProjector>();
                if (projector == null)
                {
                    MelonLogger.Error("goSprayPreview has no DecalProjector");
                    return;
                }

                projector.fadeFactor = (1 - (Math.Max(0, hit.distance - (MAX_RANGE - 0.5f)) * 2)) * 0.75f;

                float aspectHeight = 1;
                if (instance != null && instance.activeSprayMaterial != null)
                {
                    projector.material = instance.activeSprayMaterial;
                    projector.material.color = UnityEngine.Color.white;
                    // The sprite's height-to-width ratio keeps the decal's aspect; a 512×256
                    // sprite gives 0.5.
                    aspectHeight = instance.activeSpraySprite.textureRect.height / instance.activeSpraySprite.textureRect.width;
                }

                // Size grows with distance. At 4 units with sprayScale 1, the width is 0.2 + 4 ×
                // 0.5 = 2.2 and the height is 2.2 × aspect. The depth starts at 1 and is refitted
                // below for surfaces that are not vehicles.
                Vector3 scale = new Vector3(
                    (0.2f + (hit.distance * 0.5f)) * sprayScale,
                    (0.2f + (hit.distance * 0.5f)) * aspectHeight * sprayScale,
                    1f
                );
                projector.size = scale;
                projector.m_UVScale = new Vector2((mirrorX ? -1f : 1f), 1f);
                projector.startAngleFade = 180f;
                projector.endAngleFade = 180f;
                projector.drawDistance = 10000f;
                projector.fadeFactor = 1f;

                bool isOnVehicle = false;

                // The hit counts as a vehicle when the collider's parent has a LandVehicle or a
                // VehicleHumanoidCollider among its children. Vehicles keep a projection depth of
                // 1 and skip the thickness probe.
                if (hit.collider.gameObject && hit.collider.gameObject.transform.parent)
                {
                    GameObject go = hit.collider.gameObject.transform.parent.gameObject;
                    isOnVehicle = go.GetComponentInChildren<LandVehicle>() != null || go.GetComponentInChildren<VehicleHumanoidCollider>() != null;

                    projector.size = new Vector3(projector.size.x, projector.size.y, 1);
                }

                if (!isOnVehicle)
                {
                    // Thickness probe: rays start just outside the surface and run up to 1 unit
                    // inward. The gap between the first two hits, at least 0.1, is taken as the
                    // thickness of the hit object and limits how deep the decal projects.
                    Vector3 surfacePoint = hit.point;
                    Vector3 projectionInNormal = hit.normal;
                    Vector3 projectionOutNormal = -hit.normal;
                    float maxDistance = 1.0f;

                    // Cast a ray in the inward direction to find opposite surfaces
                    RaycastHit[] hits = Physics.RaycastAll(
                        hit.point + hit.normal * 0.01f,
                        projectionOutNormal,
                        maxDistance
                    );

                    // Sort hits by distance
                    System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                    float cutoffDistance;
                    if (hits.Length >= 2)
                    {
                        cutoffDistance = Mathf.Max(hits[1].distance - hits[0].distance, 0.1f);
                    }
                    else
                    {
                        // With fewer than two hits, a ray is cast back toward the surface from
                        // 1.02 units inside it. If that ray first hits the same collider, the
                        // thickness is 1 minus the hit distance (a hit at 0.7 gives 0.3).
                        // Otherwise the full 1 unit is used.
                        Vector3 castOrigin = hit.point + projectionOutNormal * (maxDistance + 0.02f);
                        if (Physics.Raycast(new Ray(castOrigin, -projectionOutNormal), out RaycastHit secondHit, maxDistance + 0.02f))
                        {
                            if (secondHit.collider == hit.collider)
                            {
                                cutoffDistance = Mathf.Max(maxDistance - secondHit.distance, 0.1f);
                            }
                            else
                            {
                                cutoffDistance = maxDistance;
                            }
                        }
                        else
                        {
                            cutoffDistance = maxDistance;
                        }
                    }

                    // The projection depth is 90% of the thickness, plus bias for the size. The
                    // projector is moved out along the normal by half the unused depth plus half
                    // the bias. For a thickness of 0.5, the depth is 0.45 and the offset is (1 -
                    // 0.45) × 0.5 + 0.0125 = 0.2875.
                    float projectionDepth = cutoffDistance * 0.9f;

                    projector.size = new Vector3(projector.size.x, projector.size.y, projectionDepth + bias);
                    goSprayPreview.transform.position = surfacePoint + (projectionInNormal * ((1.0f - projectionDepth) * 0.5f + bias * 0.5f));
                }

                // Adjust spray scale using the scroll wheel
                if (!changedModesThisFrame)
                {
                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (scroll > 0f)
                    {
                        sprayScale += 0.2f;
                    }
                    else if (scroll < 0f)
                    {
                        sprayScale -= 0.2f;
                    }
                    // Each scroll notch moves the scale by 0.2, so 0.2..2.0 spans ten steps.
                    sprayScale = Mathf.Clamp(sprayScale, 0.2f, 2.0f);

                    // Releasing the left button places the spray. The preview object itself
                    // becomes the spray: it plays the spray sound, joins sprayList and is parented
                    // to the hit object so it follows it. Clearing goSprayPreview makes the next
                    // hit frame create a fresh preview.
                    if (Input.GetMouseButtonUp(0))
                    {
                        GameObject hitGameObject = hit.collider.gameObject;
                        projector.fadeFactor = 1.0f;
                        PlaySound(acSpray, goSprayPreview, 0.5f);
                        sprayList.Add(goSprayPreview);
                        goSprayPreview.transform.SetParent(hitGameObject.transform, true);
                        goSprayPreview = null;
                    }
                }

                if (Input.GetKeyDown(KeyCode.E))
                {
                    mirrorX = !mirrorX;
                }

                if (camera && Input.GetMouseButton(0))
                {
                    // Horizontal mouse motion while the button is held rolls the spray by 0.25
                    // degrees per unit of Mouse X, wrapped back into -180..180.
                    sprayRoll -= Input.GetAxis("Mouse X") * 0.25f;

                    if (sprayRoll < -180f)
                    {
                        sprayRoll += 360f;
                    }
                    else if (sprayRoll > 180f)
                    {
                        sprayRoll -= 360f;
                    }
                }
            }
            else if (goSprayPreview)
            {
                goSprayPreview.active = false;
            }

            // Highlighting also runs while placing, so middle-click or Delete removes the aimed-at
            // spray without leaving placement.
            updateSpraySelect();

            // middle mouse or delete to remove
            if (selectedGO)
            {
                if (Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Delete))
                {
                    PlaySound(acRemove, goSprayPreview, 1.0f);
                    sprayList.Remove(selectedGO);
                    GameObject.Destroy(selectedGO);
                }
            }
        }

        void updateSelection()
        {
        }

        /// <summary>
        /// In REMOVAL the left button also removes the highlighted spray, in addition to
        /// middle-click and Delete.
        /// </summary>
        void updateRemoval()
        {
            updateSpraySelect();

            // middle mouse or delete to remove
            if (selectedGO)
            {
                if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(2) || Input.GetKeyDown(KeyCode.Delete))
                {
                    PlaySound(acRemove, goSprayPreview, 1.0f);
                    sprayList.Remove(selectedGO);
                    // Destroy takes effect at the end of the frame. After that, selectedGO
                    // compares as false, so updateSpraySelect no longer treats it as selected.
                    GameObject.Destroy(selectedGO);
                }
            }
        }

        /// <summary>
        /// Picks the spray nearest the screen centre. A candidate must lie within MAX_RANGE
        /// (compared squared, against 64) and face roughly the camera's way (forward dot above
        /// -0.1). The direction to it must also be within about 16 degrees of the view (cosine
        /// above 0.96). The winner is switched to removalMaterial, and the previous pick gets its
        /// cached material back.
        /// </summary>
        void updateSpraySelect()
        {
            var camera = PlayerSingleton<PlayerCamera>.instance;

            GameObject goFound = null;

            float best = 0.96f;

            foreach (GameObject go in sprayList)
            {
                // Destroyed or collected entries are logged and skipped, but they stay in the
                // list.
                if (!go || go.WasCollected)
                {
                    MelonLogger.Error("go WasCollected!");
                    continue;
                }
                Vector3 cameraForward = camera.transform.forward;
                Vector3 targetDir = go.transform.position - camera.transform.position;

                float blockDistance = targetDir.sqrMagnitude;

                if (blockDistance < Mathf.Pow(MAX_RANGE, 2f))
                {
                    if (Vector3.Dot(cameraForward, go.transform.forward) > -0.1f)
                    {
                        targetDir.Normalize();
                        float dot = Vector3.Dot(cameraForward, targetDir);

                        if (best < dot)
                        {
                            goFound = go;
                            best = dot;
                        }
                    }
                }
            }

            if (goFound)
            {
                if (goFound != selectedGO)
                {
                    if (selectedGO)
                    {
                        var previousProjector = selectedGO.GetComponent<DecalProjector>();

                        if (previousProjector)
                        {
                            previousProjector.material = cachedRemovalMaterial;
                        }
                        else
                        {
                            MelonLogger.Error("A: selectedGO has no projector: " + selectedGO.name);
                        }
                    }

                    this.selectedGO = goFound;
                    DecalProjector projector = goFound.GetComponent<DecalProjector>();

                    // The spray's own material is cached before the swap so it can be restored.
                    // removalMaterial is a single shared object, so only one spray can be
                    // highlighted at a time.
                    cachedRemovalMaterial = projector.material;
                    removalMaterial.SetTexture("_Base_Map", projector.material.GetTexture("_Base_Map"));
                    projector.material = removalMaterial;
                }
            }
            else if (selectedGO)
            {
                var projector = selectedGO.GetComponent<DecalProjector>();
                if (projector)
                {
                    projector.material = cachedRemovalMaterial;
                }
                else
                {
                    MelonLogger.Error("B: selectedGO has no projector: " + selectedGO.name);
                }
                selectedGO = null;
            }
        }

        /// <summary>
        /// Must run every frame. It detects the phone app opening or closing and forces SELECTION
        /// on either change, runs the current mode's update, clears changedModesThisFrame, and
        /// counts down a deferred load.
        /// </summary>
        public void Update()
        {
            var phone = PlayerSingleton<Phone>.instance;

            // The app counts as inactive when the apps canvas is missing or hidden, or when the
            // phone is closed.
            if (appsCanvas == null || !appsCanvas.active || !phone.IsOpen) // app is inactive
            {
                if (appActive) // just deactivated?
                {
                    var camera = PlayerSingleton<PlayerCamera>.instance;
                    // cleanup
                    appActive = false;
                    if (mode == Mode.REMOVAL || mode == Mode.PLACEMENT)
                    {
                        changeMode(Mode.SELECTION);
                    }
                    // Movement is restored on close in every mode, because onExitPlacement
                    // disables it while the phone is still open.
                    PlayerSingleton<PlayerMovement>.instance.CanMove = true;
                }
                // else, still inactive
            }
            else // is active
            {
                if (!appActive) // just activated?
                {
                    var camera = PlayerSingleton<PlayerCamera>.instance;
                    // This does nothing when mode is already SELECTION, which is the usual case
                    // because closing the app forces SELECTION.
                    changeMode(Mode.SELECTION);
                    appActive = true;
                }
            }

            switch (this.mode)
            {
                case Mode.PLACEMENT:
                    updatePlacement();
                    break;
                case Mode.SELECTION:
                    updateSelection();
                    break;
                case Mode.REMOVAL:
                    updateRemoval();
                    break;
            }
            changedModesThisFrame = false;

            if (loadPath != null)
            {
                if (--deferredLoadCountdown == 0)
                {
                    this.doLoad();
                }
            }
        }

        void onHomeScreenBtnClick()
        {
            homeScreen.GetComponent<Canvas>().enabled = false;
            appsCanvas.GetComponent<Canvas>().enabled = true;

            canvas.active = true; // self

            // changeMode does nothing when the app is already in SELECTION, so the grid is shown
            // explicitly here.
            changeMode(Mode.SELECTION);
            goMainView.SetActive(true);
        }
        /// <summary>
        /// Loads all .png files from the Spraypaint directory in user data and converts them to Unity Sprites.
        /// </summary>
        /// <returns>Array of loaded Sprites</returns>
        static public UnityEngine.Sprite[] LoadUserSpraySprites()
        {
            string spraypaintDir = Path.Combine(MelonEnvironment.UserDataDirectory, "Spraypaint");
            MelonLogger.Msg("Checking folder for sprays: " + spraypaintDir);
            // A missing folder yields an empty array, so no materials or thumbnails are created.
            if (!Directory.Exists(spraypaintDir))
            {
                UnityEngine.Debug.LogWarning("Spraypaint directory not found: " + spraypaintDir);
                return new UnityEngine.Sprite[] { }; // Empty array
            }

            // Only the top level of the folder is searched. Each sprite is named after its file
            // name with the extension, and that name also names its material and the save entries.
            string[] pngFiles = Directory.GetFiles(spraypaintDir, "*.png");
            UnityEngine.Sprite[] sprites = new UnityEngine.Sprite[pngFiles.Length];

            for (int i = 0; i < pngFiles.Length; i++)
            {
                byte[] data = File.ReadAllBytes(pngFiles[i]);
                UnityEngine.Texture2D tex = new UnityEngine.Texture2D(2, 2); // Size doesn't matter yet, will be replaced
                bool success = UnityEngine.ImageConversion.LoadImage(tex, data);

                if (success)
                {
                    float w = tex.width;
                    float h = tex.height;

                    sprites[i] = UnityEngine.Sprite.Create(
                        tex,
                        new UnityEngine.Rect(0, 0, w, h),
                        new UnityEngine.Vector2(0.5f, 0.5f)
                    );

                    sprites[i].name = Path.GetFileName(pngFiles[i]);
                }
                else
                {
                    UnityEngine.Debug.LogWarning("Failed to load image: " + pngFiles[i]);
                }
            }

            // Files that failed to decode leave null slots. These are dropped so that the indexes
            // line up with the materials built from this array.
            sprites = sprites.Where(s => s != null).ToArray();
            MelonLogger.Msg("  ... found " + sprites.Length.ToString() + " sprays.");

            return sprites;
        }

        static public GameObject CreateDecal(float fade, float size, Material material)
        {
            // Creates an unparented projector at the world origin with a cube size, named with a
            // new GUID so that each name is unique.
            var goDecalProjector = new GameObject("DecalProjector-" + Guid.NewGuid().ToString());

            var decal = goDecalProjector.AddComponent<DecalProjector>();
            decal.size = new Vector3(size, size, size);
            decal.drawDistance = 100;
            decal.fadeScale = 0;
            decal.fadeFactor = 1.0f;
            decal.startAngleFade = 0;
            decal.material = material;

            return goDecalProjector;
        }

        private static void PlaySound(AudioClip clip, GameObject gameObject, float volume = 1.0f)
        {
            if (clip != null)
            {
                // The AudioSource is added to gameObject, so the one-shot sound plays from that
                // object's position.
                AudioSource source = gameObject.AddComponent<AudioSource>();
                source.PlayOneShot(clip, volume);
            }
            else
            {
                MelonLogger.Error("Failed to load embedded AudioClip.");
            }
        }

        /// <summary>
        /// Reads the text save at loadPath, one spray per line with fields separated by "; ".
        /// Fields 0 to 3 are name, position, rotation and scale; lines without exactly five fields
        /// are ignored. An empty path only clears loadPath, and an empty sprayMaterials stops the
        /// load before reading.
        /// </summary>
        public void doLoad()
        {
            if (loadPath.Length == 0)
            {
                loadPath = null;
                return;
            }
            MelonLogger.Msg("Loading sprays from: " + loadPath);

            if (sprayMaterials == null || sprayMaterials.Count == 0)
            {
                MelonLogger.Error("sprayMaterials is empty!");
                return;
            }

            // Keyed by the exact parsed Vector3, so only positions equal in every component count
            // as duplicates within one load.
            var dictAllPos = new Dictionary<Vector3, GameObject>();
            int duplicateCount = 0;

            using (StreamReader sr = new StreamReader(loadPath))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    var data = line.Split(new[] { "; " }, StringSplitOptions.None);
                    if (data.Length == 5)
                    {
                        string sprayName = data[0];
                        Vector3 position = Util.ParseVector3(data[1]);
                        Quaternion rotation = Util.ParseQuaternion(data[2]);
                        Vector3 scale = Util.ParseVector3(data[3]);
                        if (dictAllPos.ContainsKey(position))
                        {
                            duplicateCount++;
                        }
                        else
                        {
                            GameObject goProjector = new GameObject("DecalProjector");
                            goProjector.transform.position = position;
                            goProjector.transform.rotation = rotation;

                            Transform parentTransform = null;

                            // The parent ray starts 0.5 units behind the decal and runs 2 units
                            // along its forward axis, so it covers 0.5 behind to 1.5 ahead.
                            Vector3 rayOrigin = position - (goProjector.transform.forward * 0.5f);
                            Vector3 rayDir = goProjector.transform.forward;
                            float rayLength = 2.0f;

                            if (Physics.Raycast(rayOrigin, rayDir, out RaycastHit hit, rayLength))
                            {
                                parentTransform = hit.transform;
                            }

                            goProjector.transform.SetParent(parentTransform, true);

                            var decal = goProjector.AddComponent<DecalProjector>();
                            decal.size = scale;

                            foreach (var material in sprayMaterials)
                            {
                                if (material.name == sprayName)
                                {
                                    decal.material = material;
                                    break;
                                }
                            }
                            dictAllPos.Add(position, goProjector);
                            sprayList.Add(goProjector);
                        }
                    }
                }
            }
            if (duplicateCount > 0)
            {
                MelonLogger.Msg("Removed " + duplicateCount.ToString() + " duplicate sprays.");
            }
            loadPath = null;
        }
    }
}
