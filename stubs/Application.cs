// Stand-in for the host platform (Lordetro.Em2s.Application): module dependencies, configurator,
// shell and menu options, menu items and configurator form metadata.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;

namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(Type dependency)
        {
        }
    }
}

namespace Lordetro.Em2s.Application.Authorization
{
    public sealed record Permission(string Name);
}

namespace Lordetro.Em2s.Application.Configurator
{
    using Lordetro.Em2s.Configuration.Services;

    /// <summary>What the modules register for the configuration: entity types, settings and forms.</summary>
    public class ConfiguratorOptions
    {
        public List<Assembly> EntityAssemblies { get; } = new List<Assembly>();

        public List<Type> AutoConfigurators { get; } = new List<Type>();

        public List<Type> SingletonEntities { get; } = new List<Type>();

        public List<(Type EntityType, Type PropertyType)> AttachedProperties { get; } = new List<(Type EntityType, Type PropertyType)>();

        public List<Type> FormMetadataBuilders { get; } = new List<Type>();

        public void RegisterObjectEntitiesFromAssembly(Assembly assembly)
        {
            this.EntityAssemblies.Add(assembly);
        }

        public void RegisterAutoConfigurator<T>()
            where T : IConfigurationVersionAutoConfigurator, new()
        {
            this.AutoConfigurators.Add(typeof(T));
        }

        public void RegisterSingletonEntity<T>()
            where T : class
        {
            this.SingletonEntities.Add(typeof(T));
        }

        public void RegisterAttachedProperty<TEntity, TProperty>()
            where TEntity : EntityBase
            where TProperty : class
        {
            this.AttachedProperties.Add((typeof(TEntity), typeof(TProperty)));
        }

        public void RegisterConfiguratorFormMetadataBuilder<T>()
            where T : IFormMetadataBuilder, new()
        {
            this.FormMetadataBuilders.Add(typeof(T));
        }
    }
}

namespace Lordetro.Em2s.Application.Menu
{
    using Lordetro.Em2s.Application.Web.API.Abstractions.Menu;

    public class MenusOptions
    {
        public List<Type> MenuProviders { get; } = new List<Type>();

        public void RegisterMenuProvider<T>()
            where T : MenuProvider
        {
            this.MenuProviders.Add(typeof(T));
        }
    }
}

namespace Lordetro.Em2s.Application.Shell
{
    using Lordetro.Em2s.Application.Menu;

    public class ShellOptions
    {
        public MenusOptions Menus { get; } = new MenusOptions();

        public void ConfigureMenus(Action<MenusOptions> configure)
        {
            configure(this.Menus);
        }
    }
}

namespace Lordetro.Em2s.Application.Web.API.Abstractions.Menu
{
    using Lordetro.Em2s.Application.Authorization;

    public enum MenuCategory
    {
        Presentation
    }

    public class MenuItemBuildContext
    {
    }

    public abstract class MenuItemBase
    {
        private readonly LocalizableString label;

        protected MenuItemBase(LocalizableString label, MenuCategory category)
        {
            this.label = label;
            this.Category = category;
        }

        public string Label => this.label.ToString();

        public MenuCategory Category { get; }

        public Permission[] Permissions { get; protected set; } = Array.Empty<Permission>();

        public string? IconCssClass { get; protected set; }

        public int Order { get; protected set; }
    }

    public class MenuItemRouterLink : MenuItemBase
    {
        private MenuItemRouterLink(LocalizableString label, MenuCategory category)
            : base(label, category)
        {
        }

        public string? RouterLink { get; private set; }

        public static MenuItemRouterLink Create(LocalizableString label, MenuItemBuildContext context, MenuCategory category)
        {
            return new MenuItemRouterLink(label, category);
        }

        public MenuItemRouterLink WithRouterLink(string routerLink)
        {
            this.RouterLink = routerLink;
            return this;
        }

        public MenuItemRouterLink WithProfilesPermissions(params Permission[] permissions)
        {
            this.Permissions = permissions;
            return this;
        }

        public MenuItemRouterLink WithIconCssClass(string iconCssClass)
        {
            this.IconCssClass = iconCssClass;
            return this;
        }

        public MenuItemRouterLink WithOrder(int order)
        {
            this.Order = order;
            return this;
        }
    }

    public abstract class MenuProvider
    {
        protected MenuProvider(IServiceProvider serviceProvider)
        {
        }

        public Task<IReadOnlyList<MenuItemBase>> GetItemsAsync(MenuItemBuildContext context)
        {
            return this.GetMenuItemsAsync(context);
        }

        protected abstract Task<IReadOnlyList<MenuItemBase>> GetMenuItemsAsync(MenuItemBuildContext menuItemBuildContext);
    }
}

namespace Lordetro.Em2s.Configuration.Services
{
    public enum AllFieldsBehavior
    {
        /// <summary>Only the fields given to Show are on the form.</summary>
        ConsiderHidden
    }

    public class FormTypeMetadata<T>
    {
        public List<string> Fields { get; } = new List<string>();

        public FormTypeMetadata<T> Show<TValue>(Expression<Func<T, TValue>> field)
        {
            this.Fields.Add(((MemberExpression)field.Body).Member.Name);
            return this;
        }
    }

    public interface IFormMetadataService
    {
        FormTypeMetadata<T> ForType<T>(AllFieldsBehavior behavior);
    }

    public interface IFormMetadataBuilder
    {
        void Configure(IFormMetadataService metadataService);
    }

    /// <summary>Collects, per settings type name, the fields that its form shows.</summary>
    public class FormMetadataService : IFormMetadataService
    {
        public Dictionary<string, List<string>> Forms { get; } = new Dictionary<string, List<string>>();

        public FormTypeMetadata<T> ForType<T>(AllFieldsBehavior behavior)
        {
            FormTypeMetadata<T> metadata = new FormTypeMetadata<T>();
            this.Forms[typeof(T).Name] = metadata.Fields;
            return metadata;
        }
    }
}
