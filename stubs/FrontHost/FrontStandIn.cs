/*
 * Stand-in for the iikoFront cash register's side of the Front API; the real host can't run here.
 * It is the services a plugin gets through PluginContext, kept in memory and filled from a sample
 * data file: restaurant, terminal, sections, products, users and kitchen orders. It keeps the
 * plugins menu, prints popups, notifications and the log to the console, changes kitchen item
 * statuses and raises the kitchen order and user session notifications, also for what changed in
 * the data file when it is read again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class FrontStandIn : IOperationService, INotificationService, ILog, IPluginIntegrationService, IViewManager
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        private readonly string dataFile;
        private readonly string configsDirectory;
        private readonly object sync = new object();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        private readonly Subject<IReadOnlyList<IUser>> userSessionChanged = new Subject<IReadOnlyList<IUser>>();
        private FrontData data;

        public FrontStandIn(string dataFile, string configsDirectory)
        {
            this.dataFile = dataFile;
            this.configsDirectory = configsDirectory;
            data = Load(dataFile);
        }

        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> MenuButtons { get; }
            = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => kitchenOrderChanged;

        public IObservable<IReadOnlyList<IUser>> UserSessionChanged => userSessionChanged;

        private static FrontData Load(string path)
        {
            var loaded = JsonConvert.DeserializeObject<FrontData>(File.ReadAllText(path), JsonSettings);
            foreach (var order in loaded.Orders)
            {
                order.Waiter = loaded.Users.FirstOrDefault(u => u.Id == order.WaiterId);
                foreach (var item in order.Items)
                {
                    item.Product = loaded.Products.FirstOrDefault(p => p.Id == item.ProductId);
                    item.Kitchen = loaded.Sections.FirstOrDefault(s => s.Id == item.KitchenId);
                    item.Modifiers.ForEach(m => m.Product = loaded.Products.FirstOrDefault(p => p.Id == m.ProductId));
                }
            }
            return loaded;
        }

        /// <summary>
        /// Reads the data file again and raises a notification for each kitchen order that was
        /// created, changed or removed, and one for the users whose session opened or closed.
        /// Returns the number of notifications.
        /// </summary>
        public int Reload()
        {
            var events = new List<EntityChangedEventArgs<IKitchenOrder>>();
            List<IUser> users;
            lock (sync)
            {
                var fresh = Load(dataFile);
                foreach (var order in fresh.Orders)
                {
                    var old = data.Orders.FirstOrDefault(o => o.Id == order.Id);
                    if (old == null)
                        events.Add(new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Created));
                    else if (JsonConvert.SerializeObject(old, JsonSettings) != JsonConvert.SerializeObject(order, JsonSettings))
                        events.Add(new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Updated));
                }
                events.AddRange(data.Orders.Where(o => fresh.Orders.All(n => n.Id != o.Id))
                    .Select(o => new EntityChangedEventArgs<IKitchenOrder>(o, EntityEventType.Removed)));
                users = fresh.Users.Where(u => u.IsSessionOpen != (data.Users.FirstOrDefault(o => o.Id == u.Id)?.IsSessionOpen ?? false))
                    .Cast<IUser>().ToList();
                data = fresh;
            }
            events.ForEach(kitchenOrderChanged.OnNext);
            if (users.Count > 0)
                userSessionChanged.OnNext(users);
            return events.Count + (users.Count > 0 ? 1 : 0);
        }

        public IHostTerminalSettings GetHostTerminalSettings() => data.Terminal;

        public IRestaurant GetHostRestaurant() => data.Restaurant;

        public ITerminal GetHostTerminal() => data.Terminal;

        public IProduct TryGetProductById(Guid id) => data.Products.FirstOrDefault(p => p.Id == id);

        /// <summary>
        /// The timeout is ignored and the message only goes to the console, where the cash register
        /// shows it as a notification on the terminal's screen.
        /// </summary>
        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null)
            => Console.WriteLine($"[notification from {sender}] {message}");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            lock (sync)
                MenuButtons.Add(button);
            return Disposable.Create(() => { lock (sync) MenuButtons.Remove(button); });
        }

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders() => data.Orders;

        public IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections() => data.Sections;

        /// <summary>
        /// Sets the status of items of a current order. An order read before the data file was
        /// read again is out of date: like the cash register's optimistic lock, that gives false.
        /// </summary>
        public virtual bool ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder order, IReadOnlyList<IKitchenOrderCookingItem> cookingItems,
            IReadOnlyList<IKitchenOrderModifierItem> separateModifiers, KitchenOrderItemProcessingStatus newStatus)
        {
            lock (sync)
            {
                if (!data.Orders.Contains(order))
                    return false;
                foreach (var item in cookingItems.Cast<Item>())
                    item.ProcessingStatus = newStatus;
                foreach (var modifier in separateModifiers.Cast<Modifier>())
                    modifier.ProcessingStatus = newStatus;
            }
            kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(order, EntityEventType.Updated));
            return true;
        }

        public void Info(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} INFO  {message}");

        public void Warn(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} WARN  {message}");

        public void Error(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} ERROR {message}");

        public string GetConfigsDirectoryPath() => configsDirectory;

        /// <summary>
        /// The popup is only printed and the call returns at once, where the cash register shows a
        /// dialog with an OK button for the user to close.
        /// </summary>
        public void ShowOkPopup(string title, string message) => Console.WriteLine($"[popup] {title}{Environment.NewLine}{message}");
    }

    // The data file's contents, as the Front API's data interfaces.

    public class FrontData
    {
        public Restaurant Restaurant { get; set; }
        public Terminal Terminal { get; set; }
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<User> Users { get; set; } = new List<User>();
        public List<Order> Orders { get; set; } = new List<Order>();
    }

    public class Restaurant : IRestaurant
    {
        public string Name { get; set; }
        public int? CrmId { get; set; }
    }

    public class Terminal : ITerminal, IHostTerminalSettings
    {
        public string Name { get; set; }
        [JsonProperty("culture")] public string CultureName { get; set; }
        [JsonIgnore] public CultureInfo Culture => CultureInfo.GetCultureInfo(CultureName);
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        [JsonProperty("unit")] public string MeasuringUnitName { get; set; }
    }

    public class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        [JsonProperty("sessionOpen")] public bool IsSessionOpen { get; set; }
    }

    public class Table : ITable
    {
        public int Number { get; set; }
        public string Name { get; set; }
    }

    public class Order : IKitchenOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public Table Table { get; set; }
        [JsonProperty("waiter")] public Guid? WaiterId { get; set; }
        public List<Item> Items { get; set; } = new List<Item>();
        [JsonIgnore] public IUser Waiter { get; set; }
        ITable IKitchenOrder.Table => Table;
        IReadOnlyList<IKitchenOrderCookingItem> IKitchenOrder.Items => Items;
    }

    public class Item : IKitchenOrderProductItem, IKitchenOrderCookingItemComment
    {
        public Guid Id { get; set; }
        [JsonProperty("product")] public Guid ProductId { get; set; }
        public decimal Amount { get; set; }
        [JsonProperty("kitchen")] public Guid KitchenId { get; set; }
        [JsonProperty("status")] public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        [JsonProperty("comment")] public string Comment { get; set; }
        public DateTime PrintTime { get; set; }
        public bool Deleted { get; set; }
        public List<Modifier> Modifiers { get; set; } = new List<Modifier>();
        [JsonIgnore] public IProduct Product { get; set; }
        [JsonIgnore] public IRestaurantSection Kitchen { get; set; }
        IKitchenOrderCookingItemComment IKitchenOrderCookingItem.Comment => Comment == null ? null : this;
        bool IKitchenOrderCookingItemComment.Deleted => false;
        IReadOnlyList<IKitchenOrderModifierItem> IKitchenOrderProductItem.Modifiers => Modifiers;
    }

    public class Modifier : IKitchenOrderModifierItem
    {
        public Guid Id { get; set; }
        [JsonProperty("product")] public Guid ProductId { get; set; }
        public decimal Amount { get; set; }
        public bool IsSeparate { get; set; }
        [JsonProperty("status")] public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        [JsonIgnore] public IProduct Product { get; set; }
    }
}
