/*
 * Adds one menu entry in the presentation category that links to /equipmentconstraint, visible
 * only to profiles holding the equipment constraints view permission. The base MenuProvider calls
 * GetMenuItemsAsync with a build context, and the list is built synchronously.
 */
using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;
using FendaVia.Influx.Client;
using FendaVia.Influx.Security;
using Lordetro.Em2s.Application.Authorization;
using FendaVia.Em2s;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FendaVia.Influx.EquipmentConstraint.Menu
{
    /// <summary>
    /// <see cref="MenuProvider"/> which provides menu item for EquipmentConstraintService.
    /// </summary>
    public class EquipmentConstraintMenuProvider : MenuProvider
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public EquipmentConstraintMenuProvider(IServiceProvider serviceProvider)
            : base(serviceProvider)
        {
        }

        /// <inheritdoc />
        protected override Task<IReadOnlyList<MenuItemBase>> GetMenuItemsAsync(MenuItemBuildContext menuItemBuildContext)
        {
            var items = new List<MenuItemBase>();
            // The label is read from MenuResources through a lambda, and the entry's sort order is
            // set to 45 alongside its icon CSS classes.
            items.Add(MenuItemRouterLink.Create(LocalizableString.FromResource(() => MenuResources.EquipmentConstraint), menuItemBuildContext,
                                 MenuCategory.Presentation)
                              .WithRouterLink("/equipmentconstraint")
                              .WithProfilesPermissions(InfluxHierarchicalPermissions.EquipmentConstraintsView)
                              .WithIconCssClass("aqvz-event-icon equipment-constraint")
                              .WithOrder(45));
            // Nothing here is awaited, so Task.FromResult returns an already completed task, and
            // the cast matches the declared IReadOnlyList return type.
            return Task.FromResult((IReadOnlyList<MenuItemBase>)items);
        }
    }
}
