/*
 * Turns the user's saved settings into objects the update agent uses: an optional custom proxy and
 * a predicate over SoftwareComponentFilter. The predicate is built as expression trees.
 * GetFilterExpression ORs the filters for each selected checkbox within three groups (criticality,
 * component type and device category), then ANDs the groups together through two null-aware
 * combiners. UserCustomizedFilter chooses between that user filter and a fixed
 * critical-or-recommended filter based on brand and executable name, and adds the
 * inventory-component condition on both paths.
 */
using Torritix.Obviria;
using System;
using System.Linq.Expressions;
using Torritix.Obviria.Logger;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;
using Torritix.Obviria.ServiceShell.Proxy;
using ExpressionOperator = Torritix.Obviria.FrameworkCore.ObjectExtension.ExpressionOperator;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Provides helper methods that populate user settings from UI and pass onto agent in desired formats.
    /// </summary>
    public static class UserSettingsBuilder
    {
        /// <summary>
        /// Gets a custom proxy object built with user settings
        /// </summary>
        public static ProxyInfo UserCustomizedProxy
        {
            // Returns null when the default proxy is selected; otherwise a proxy is built from the
            // configured server string.
            get
            {
                ProxyInfo result = null;
                if (!Settings.General.CustomProxySettings.UseDefaultProxy)
                {
                    result = ProxySelector.CreateCustomProxy(Settings.General.CustomProxySettings.Server);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the SoftwareComponentFilter expressions with respect to user settings
        /// </summary>
        public static Expression<Predicate<SoftwareComponentFilter>> UserCustomizedFilter
        {
            get
            {
                Expression<Predicate<SoftwareComponentFilter>> expression = null;

                // The && binds tighter than ||: the user filter applies for the TorritixCMA brand
                // only under that exe name, or for any Generic brand.
                if (ClientInfo.Brand == BrandType.TorritixCMA && "TorritixCommandUpdate".Equals(Settings.AppExeName) ||
                    ClientInfo.Brand == BrandType.Generic)
                {
                    // Example: with the Generic brand, only Critical selected and nothing chosen
                    // in the other groups, the result is CriticalCriticality AND
                    // IsInventoryComponent.
                    expression = GetFilterExpression();
                    expression = ExpressionOperator.And(expression, Filters.IsInventoryComponent);
                }
                else
                {
                    // Any other brand or executable name ignores the user's checkboxes and keeps
                    // only critical or recommended inventory components.
                    expression = ExpressionOperator.And(
                        ExpressionOperator.Or(Filters.CriticalCriticality, Filters.RecommendedCriticality),
                        Filters.IsInventoryComponent);
                }
                return expression;
            }
        }

        /// <summary>
        /// Gets the SoftwareComponentFilter expressions with respect to user settings
        /// </summary>
        public static Expression<Predicate<SoftwareComponentFilter>> GetFilterExpression()
        {
            // Each group starts as null, and null means no checkbox in that group is selected;
            // such a group adds no restriction to the result.
            Expression<Predicate<SoftwareComponentFilter>> criticalityExpression = null;
            Expression<Predicate<SoftwareComponentFilter>> componentTypeExpression = null;
            Expression<Predicate<SoftwareComponentFilter>> deviceCategoryExpression = null;

            // Criticality
            criticalityExpression = GetExpressionWithOrOperation(criticalityExpression,
                Settings.UpdateFilter.RecommendedLevel.IsCriticalUpdatesSelected, Filters.CriticalCriticality);
            // Filters are ORed left to right in call order, so the first selected filter in a
            // group becomes the left-most operand.
            criticalityExpression = GetExpressionWithOrOperation(criticalityExpression,
                Settings.UpdateFilter.RecommendedLevel.IsOptionalUpdatesSelected, Filters.OptionalCriticality);
            criticalityExpression = GetExpressionWithOrOperation(criticalityExpression,
                Settings.UpdateFilter.RecommendedLevel.IsRecommendedUpdatesSelected, Filters.RecommendedCriticality);
            criticalityExpression = GetExpressionWithOrOperation(criticalityExpression,
                Settings.UpdateFilter.RecommendedLevel.IsSecurityUpdatesSelected, Filters.SecurityCriticality);

            // Update Type
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsApplicationSelected, Filters.AppComponentType);
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsBiosSelected, Filters.BiosComponentType);
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsDriverSelected, Filters.DriverComponentType);
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsFirmwareSelected, Filters.FirmwareComponentType);
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsUpdateTypeOtherSelected, Filters.OtherComponentTypes);
            componentTypeExpression = GetExpressionWithOrOperation(componentTypeExpression,
                Settings.UpdateFilter.UpdateType.IsUtilitySelected, Filters.UtilityComponentType);

            // Category
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsAudioSelected, Filters.AudioCategory);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsChipsetSelected, Filters.ChipSetCategory);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsDeviceCategoryOtherSelected, Filters.OtherCategories);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsInputSelected, Filters.InputCategory);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsNetworkSelected, Filters.NetworkCategory);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsStorageSelected, Filters.StorageCategory);
            deviceCategoryExpression = GetExpressionWithOrOperation(deviceCategoryExpression,
                Settings.UpdateFilter.DeviceCategory.IsVideoSelected, Filters.VideoCategory);

            // Example: Critical and Security selected, only Bios as type, no category. Criticality
            // becomes Critical, then Or(Critical, Security); type becomes Bios; category stays
            // null. The chain gives And(null, crit) = crit, then And(crit, Bios), and the null
            // category returns that unchanged: (Critical OR Security) AND Bios. With nothing
            // selected at all, the result is null.
            return GetExpressionWithAndOperation(GetExpressionWithAndOperation(GetExpressionWithAndOperation(null,
                criticalityExpression), componentTypeExpression), deviceCategoryExpression);
        }

        /// <summary>
        /// Combines two expressions with "And" operation
        /// </summary>
        private static Expression<Predicate<SoftwareComponentFilter>> GetExpressionWithAndOperation(
            Expression<Predicate<SoftwareComponentFilter>> firstExpression, Expression<Predicate<SoftwareComponentFilter>> secondExpression)
        {
            // Null acts as "no condition": when either side is null the other is returned
            // unchanged, and when both are null the result is null.
            if (firstExpression == null)
            {
                return secondExpression;
            }
            if (secondExpression == null)
            {
                return firstExpression;
            }
            return ExpressionOperator.And(firstExpression, secondExpression);
        }
        /// <summary>
        /// Combines two expressions with "Or" operation if isSelected is True
        /// </summary>
        private static Expression<Predicate<SoftwareComponentFilter>> GetExpressionWithOrOperation(
            Expression<Predicate<SoftwareComponentFilter>> firstExpression, bool isSelected, Expression<Predicate<SoftwareComponentFilter>> secondExpression)
        {
            // The first selected filter starts the chain. For bools, & evaluates both operands but
            // gives the same result as &&. An unselected filter leaves firstExpression unchanged,
            // including when it is null.
            if (firstExpression == null & isSelected)
            {
                return secondExpression;
            }
            else if (isSelected)
            {
                return ExpressionOperator.Or(firstExpression, secondExpression);
            }
            return firstExpression;
        }
    }
}
