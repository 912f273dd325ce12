// Stand-in for the game's phone (Il2CppScheduleOne.UI, Il2CppScheduleOne.UI.Phone): Phone, HomeScreen, App<T>, ProductManagerApp.
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen { get; set; }
    }

    public class HomeScreen : PlayerSingleton<HomeScreen>
    {
        /// <summary>
        /// Template of an icon: a Button with children Label (Text) and Mask/Image (Image).
        /// </summary>
        public GameObject appIconPrefab;
        public Transform appIconContainer;

        /// <summary>
        /// Adds an icon for the app as the last child of appIconContainer.
        /// </summary>
        public GameObject GenerateAppIcon(string label, string name)
        {
            GameObject icon = Object.Instantiate(appIconPrefab, appIconContainer);
            icon.name = name;
            icon.SetActive(true);
            icon.transform.Find("Label").GetComponent<Text>().text = label;
            return icon;
        }
    }
}

namespace Il2CppScheduleOne.UI
{
    public abstract class App<T> : PlayerSingleton<T> where T : PlayerSingleton<T>
    {
        public string AppName;

        /// <summary>
        /// As the game's apps do on waking, a copy included: the app puts its icon on the home screen.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            var homeScreen = PlayerSingleton<Il2CppScheduleOne.UI.Phone.HomeScreen>.instance;
            if (homeScreen != null)
            {
                homeScreen.GenerateAppIcon(AppName, gameObject.name + " Icon");
            }
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.ProductManagerApp
{
    public class ProductManagerApp : App<ProductManagerApp>
    {
        public ProductManagerApp()
        {
            AppName = "Products";
        }
    }
}
