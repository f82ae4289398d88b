// Stand-in for the maker's update service contract (Torritix.Obviria.Update): what an update filter sees of
// a package, and the filters that the user's settings choose from.
using System;
using System.Linq.Expressions;

namespace Torritix.Obviria.Update
{
    public sealed class SoftwareComponentFilter
    {
        public SoftwareComponentFilter(string componentType, string category, string criticality, bool isInventoryComponent)
        {
            ComponentType = componentType;
            Category = category;
            Criticality = criticality;
            IsInventoryComponent = isInventoryComponent;
        }

        public string ComponentType { get; }
        public string Category { get; }
        public string Criticality { get; }
        /// <summary>True when the package's component is installed on the machine.</summary>
        public bool IsInventoryComponent { get; }
    }

    public static class Filters
    {
        public static readonly Expression<Predicate<SoftwareComponentFilter>> CriticalCriticality = (f) => f.Criticality == "Critical";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> OptionalCriticality = (f) => f.Criticality == "Optional";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> RecommendedCriticality = (f) => f.Criticality == "Recommended";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> SecurityCriticality = (f) => f.Criticality == "Security";

        public static readonly Expression<Predicate<SoftwareComponentFilter>> AppComponentType = (f) => f.ComponentType == "Application";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> BiosComponentType = (f) => f.ComponentType == "BIOS";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> DriverComponentType = (f) => f.ComponentType == "Driver";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> FirmwareComponentType = (f) => f.ComponentType == "Firmware";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> UtilityComponentType = (f) => f.ComponentType == "Utility";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> OtherComponentTypes = (f) =>
            f.ComponentType != "Application" && f.ComponentType != "BIOS" && f.ComponentType != "Driver" &&
            f.ComponentType != "Firmware" && f.ComponentType != "Utility";

        public static readonly Expression<Predicate<SoftwareComponentFilter>> AudioCategory = (f) => f.Category == "Audio";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> ChipSetCategory = (f) => f.Category == "Chipset";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> InputCategory = (f) => f.Category == "Input";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> NetworkCategory = (f) => f.Category == "Network";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> StorageCategory = (f) => f.Category == "Storage";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> VideoCategory = (f) => f.Category == "Video";
        public static readonly Expression<Predicate<SoftwareComponentFilter>> OtherCategories = (f) =>
            f.Category != "Audio" && f.Category != "Chipset" && f.Category != "Input" && f.Category != "Network" &&
            f.Category != "Storage" && f.Category != "Video";

        public static readonly Expression<Predicate<SoftwareComponentFilter>> IsInventoryComponent = (f) => f.IsInventoryComponent;
    }
}
