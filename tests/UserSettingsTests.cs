/*
 * Tests how UserSettingsBuilder turns the static Settings and ClientInfo.Brand into a proxy and a
 * component filter, and how a scan applies that filter. The constructor resets that static state
 * before every test. Passes compiles a filter expression and runs it against one
 * SoftwareComponentFilter made from a type, category, criticality and inventory flag.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Obviria.UpdateClient.Tests
{
    /// <summary>
    /// The proxy and the filter that UserSettingsBuilder makes of the user's settings.
    /// </summary>
    public class UserSettingsTests : ServiceTest
    {
        public UserSettingsTests()
        {
            // The groups are get-only on Settings.UpdateFilter, so their flags are cleared in
            // place through reflection. Every property there is a settable bool; a property of
            // another type would make SetValue throw.
            foreach (object group in new object[] { Settings.UpdateFilter.RecommendedLevel, Settings.UpdateFilter.UpdateType, Settings.UpdateFilter.DeviceCategory })
            {
                foreach (var property in group.GetType().GetProperties())
                {
                    property.SetValue(group, false);
                }
            }
            Settings.General.CustomProxySettings.UseDefaultProxy = true;
            Settings.AppExeName = null;
            ClientInfo.Brand = BrandType.Generic;
        }

        /// <summary>
        /// Compiles the expression anew on each call; the arguments follow the constructor's order:
        /// type, category, criticality, inventory flag.
        /// </summary>
        private static bool Passes(Expression<Predicate<SoftwareComponentFilter>> filter, string type, string category,
            string criticality, bool isInventoryComponent = true)
        {
            return filter.Compile()(new SoftwareComponentFilter(type, category, criticality, isInventoryComponent));
        }

        /// <summary>
        /// With the default proxy, the result is null. A custom server given without a scheme must
        /// come back as an http address.
        /// </summary>
        [Fact]
        public void ProxyIsNullForTheDefaultElseTheCustomServer()
        {
            Assert.Null(UserSettingsBuilder.UserCustomizedProxy);

            Settings.General.CustomProxySettings.UseDefaultProxy = false;
            Settings.General.CustomProxySettings.Server = "proxy.local:3128";
            Assert.Equal(new Uri("http://proxy.local:3128"), UserSettingsBuilder.UserCustomizedProxy.Address);
        }

        /// <summary>
        /// With nothing selected, there is no filter at all. Choices within a group are ORed and
        /// the groups are ANDed, and a group with nothing selected places no limit. For example,
        /// BIOS/BIOS/Critical passes on Critical and on Other as its category.
        /// Driver/Audio/Critical fails because Audio was not picked, and picking Firmware as the
        /// only type then shuts out Driver.
        /// </summary>
        [Fact]
        public void FilterOrsWithinAGroupAndAndsTheGroups()
        {
            Assert.Null(UserSettingsBuilder.GetFilterExpression());

            Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected = true;
            Settings.UpdateFilter.RecommendedLevel.IsSecurityUpdatesSelected = true;
            Settings.UpdateFilter.DeviceCategory.IsNetworkSelected = true;
            Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected = true;
            Expression<Predicate<SoftwareComponentFilter>> filter = UserSettingsBuilder.GetFilterExpression();

            Assert.True(Passes(filter, "Driver", "Network", "Security"));
            Assert.True(Passes(filter, "BIOS", "BIOS", "Critical"));
            Assert.False(Passes(filter, "Driver", "Network", "Optional"));
            Assert.False(Passes(filter, "Driver", "Audio", "Critical"));

            Settings.UpdateFilter.UpdateType.IsFirmwareSelected = true;
            Assert.False(Passes(UserSettingsBuilder.GetFilterExpression(), "Driver", "Network", "Security"));
        }

        /// <summary>
        /// With no choices made, a driver passes only as an inventory component. With Driver
        /// selected, the user's filter is used for the TorritixCommandUpdate name: Driver passes
        /// and BIOS fails. For any other name the results reverse, and BIOS still fails when it is
        /// not an inventory component.
        /// </summary>
        [Fact]
        public void UserFilterAppliesOnlyForGenericOrTheCommandUpdateProgram()
        {
            Assert.True(Passes(UserSettingsBuilder.UserCustomizedFilter, "Driver", "Audio", "Optional"));
            Assert.False(Passes(UserSettingsBuilder.UserCustomizedFilter, "Driver", "Audio", "Optional", false));

            Settings.UpdateFilter.UpdateType.IsDriverSelected = true;
            ClientInfo.Brand = BrandType.TorritixCMA;
            Settings.AppExeName = "TorritixCommandUpdate";
            Assert.True(Passes(UserSettingsBuilder.UserCustomizedFilter, "Driver", "Audio", "Optional"));
            Assert.False(Passes(UserSettingsBuilder.UserCustomizedFilter, "BIOS", "BIOS", "Critical"));

            Settings.AppExeName = "OtherProgram";
            Assert.False(Passes(UserSettingsBuilder.UserCustomizedFilter, "Driver", "Audio", "Optional"));
            Assert.True(Passes(UserSettingsBuilder.UserCustomizedFilter, "BIOS", "BIOS", "Critical"));
            Assert.False(Passes(UserSettingsBuilder.UserCustomizedFilter, "BIOS", "BIOS", "Critical", false));
        }

        /// <summary>
        /// With Driver and Other types selected, only the two driver updates of the five pass. With
        /// Other alone, nothing passes, even in the scan that includes ignored ISV components.
        /// UserCustomizedFilter is read again after the change.
        /// </summary>
        [Fact]
        public async Task ScanReturnsOnlyWhatTheFilterLetsThrough()
        {
            Settings.UpdateFilter.UpdateType.IsDriverSelected = true;
            Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected = true;

            ExtendedApplicableUpdatesData scan = await Client.GetApplicableUpdatesDataAsync(None, filter: UserSettingsBuilder.UserCustomizedFilter);
            Assert.Equal(new[] { "audio-driver", "wifi-driver" }, Ids(scan.Updates));

            Settings.UpdateFilter.UpdateType.IsDriverSelected = false;
            ApplicableUpdatesData ignoringIsv = await Client.GetApplicableUpdatesIncludeIsvIgnoreDataAsync(None, filter: UserSettingsBuilder.UserCustomizedFilter);
            Assert.Empty(ignoringIsv.Updates);
        }
    }
}
