// Stand-in for the game's other types the mod names: vehicles, and one type in each namespace it imports.
using UnityEngine;

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
    }

    public class VehicleHumanoidCollider : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public class TimeManager : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Phone.Delivery
{
    public class DeliveryApp : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.UI.Shop
{
    public class ShopInterface : MonoBehaviour
    {
    }
}

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
    }
}
