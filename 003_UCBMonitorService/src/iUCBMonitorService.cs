/*
 * Declares the contract for a monitor service: events for door, credit, display and price changes,
 * read-only status properties, and methods for selling, prices, settings, diagnostics and starting
 * or stopping monitoring.
 */
using System;
using System.Collections.Generic;
using Bririlix.Configuration;
using DeviceService.Devices;

namespace UCBMonitorService
{
    /// <summary>
    /// Extends iService, so any implementation must also satisfy that contract.
    /// </summary>
    public interface iUCBMonitorService : iService
    {
        event EventHandler DoorClosed;
        event EventHandler DoorOpened;
        /// <summary>
        /// Handlers receive a decimal with each raise, while DisplayChanged delivers a string.
        /// </summary>
        event EventHandler<decimal> CreditChanged;
        event EventHandler<string> DisplayChanged;
        event EventHandler UCBPricesChanged;

        bool DoorOpen { get; }
        bool DoorStateEnable { get; }
        bool DoorStateReady { get; }
        bool PriceChangeReady { get; }
        decimal Credit { get; }
        decimal CashlessCredit { get; }
        string Revision { get; }
        DateTime LastGoodRead { get; }
        bool Available { get; }
        bool Stopped { get; }
        HealthStatus UCBHealth { get; }
        /// <summary>
        /// Only a getter is declared, but the returned Queue itself stays mutable to callers.
        /// </summary>
        Queue<UCBEvent> EventsQueue { get; }

        int GetMerchantSelection(int slot);
        string Display { get; }
        /// <summary>
        /// Omitting price passes null.
        /// </summary>
        SellResult Sell(int slotNum, decimal? price = null);
        void Key(string key);
        string GetSelections();
        void ResetPriceChangeEvent();
        PriceResult GetPrice(string selection);
        Dictionary<string, decimal> GetAllPrices();
        RevisionResult GetUCBRevision(bool directRequest = false);
        /// <summary>
        /// Takes an int price, while GetPrice and GetAllPrices report decimals.
        /// </summary>
        void SetPrice(string selection, int price);
        void SetMultiVend(bool enabled);
        void SetMaxCredit(int maxCredit);
        string GetAllSettings();
        string GetSettingElement(string parameter);
        void ChangeSetting(string setting, string value);
        string GetDex();
        string GetTemperature();
        HealthStatus GetHealth();
        /// <summary>
        /// The result is nullable, so callers must handle the no-value case.
        /// </summary>
        MotionSensorStatus? GetMotionSensor();

        void Escrow();
        void Restart();
        void EnableDoorDetection();
        void EnableMonitor();
        void DisableMonitor();
    }
}
