/*
 * Stand-in for the iikoFront host SDK (Resto.Front.Api, V8), which can't be had here. It holds only
 * the members the plugin calls, with the names and types of the V8 reference: interfaces and plain
 * types. The behaviour behind them belongs to the host; here that is the stand-in host in
 * stubs/FrontHost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// The host's services for the plugin. Get-only for the plugin; the host sets them once through
    /// Initialize before it creates the plugin.
    /// </summary>
    public sealed class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ILog Log { get; private set; }
        public static IPluginIntegrationService Integration { get; private set; }

        public static void Initialize(IOperationService operations, INotificationService notifications, ILog log, IPluginIntegrationService integration)
        {
            Operations = operations;
            Notifications = notifications;
            Log = log;
            Integration = integration;
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
    }

    public interface IOperationService
    {
        IHostTerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        IProduct TryGetProductById(Guid id);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();
        IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections();
        bool ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems, IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Created = 0,
        Updated = 1,
        Removed = 2
    }

    public struct EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
    }

    public interface IRestaurant
    {
        string Name { get; }
        int? CrmId { get; }
    }

    public interface ITerminal
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITable
    {
        int Number { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string MeasuringUnitName { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus
    {
        Idle = 0,
        Processing1 = 1,
        Processing2 = 2,
        Processing3 = 3,
        Processing4 = 4,
        Processed = 5,
        Served = 6
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        int Number { get; }
        ITable Table { get; }
        IUser Waiter { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItemComment
    {
        string Comment { get; }
        bool Deleted { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        IRestaurantSection Kitchen { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        IKitchenOrderCookingItemComment Comment { get; }
        DateTime PrintTime { get; }
        bool Deleted { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public interface IKitchenOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        bool IsSeparate { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
    }
}
