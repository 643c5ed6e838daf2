/*
 * Serves display strings for a fixed set of LanguageEntry keys in English, French or Spanish,
 * keeping them both in a database table reached through EFDBContext and in an in-memory list. The
 * constructor fixes the current language and builds a built-in default table but reads nothing
 * from the database, so Start must run before GetValue returns any text. Start loads the stored
 * rows, adds any default rows missing for a key and code pair, or wipes and reseeds the table when
 * loading fails. GetValue then searches the in-memory list by key and current code, and
 * ChangeLanguage switches the code without reloading anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririlix.Database;
using Bririlix.Configuration;
using UCBMonitorService;

namespace Bririlix.Services
{
    /// <summary>
    /// Language Service used to read values from the db passing a key as a parameter
    /// </summary>
    public class LanguageService : iLanguageService, iService
    {
        /// <summary>
        /// Working set searched by GetValue. It holds rows for all three codes at once, not only
        /// the current one. It is empty from construction until Start, replaced wholesale by each
        /// load, and cleared by Stop.
        /// </summary>
        List<Language> properties;
        /// <summary>
        /// Built-in table with three rows per key, one per code, used to fill gaps in the stored
        /// rows and to reseed the table after a failure or when it is empty. Entries are only added
        /// in InitDefaults; nothing later adds to or removes from this list.
        /// </summary>
        List<Language> defaults;
        /// <summary>
        /// Current language; its ISO639Code is the code that GetValue matches rows against,
        /// ignoring case.
        /// </summary>
        ISOLanguage selectedLanguage;
        /// <summary>
        /// A null argument falls back to English. properties starts as an empty list rather than
        /// null, so GetValue called before Start returns an empty string instead of throwing.
        /// InitDefaults only builds the in-memory table and does not touch the database; that
        /// happens in Start.
        /// </summary>
        public LanguageService(ISOLanguage iso639lang)
        {
            if(iso639lang != null)
            {
                selectedLanguage = iso639lang;
            }
            else
            {
                selectedLanguage = ISOLanguage.ENGLISH;
            }

            properties = new List<Language>();
            InitDefaults();
        }        

        /// <summary>
        /// Returns the held instance itself: the one passed to the constructor or to
        /// ChangeLanguage, or the English fallback.
        /// </summary>
        public ISOLanguage GetCurrentLanguage()
        {
            return selectedLanguage;
        }

        public LanguageType GetCurrentLanguageType()
        {
            return selectedLanguage.LanguageType;
        }
        /// <summary>
        /// Only swaps the current language; nothing is reloaded. Because properties already holds
        /// rows for every code, the next GetValue returns text in the new language at once. Unlike
        /// the constructor there is no fallback to English here, so the argument must be non-null:
        /// GetValue and GetCurrentLanguageType both read members of it.
        /// </summary>
        public void ChangeLanguage(ISOLanguage language)
        {
            this.selectedLanguage = language;
        }

        /// <summary>
        /// Builds the default table with entries in the order English, French, Spanish for each
        /// key. Each row's Code is read from the matching ISOLanguage property, so changing a code
        /// there changes the seeded rows too. Values built with Environment.NewLine, as for
        /// HANGTIGHT, INSERTCREDIT and UNABLETOVEND, span several lines when shown, and
        /// UNABLETOVEND also ends in a line break. Description is an empty string in every entry.
        /// </summary>
        private void InitDefaults()
        {
            defaults = new List<Language>()
            {
                #region ADD MORE
                //^ ADD MORE
                new Language()
                {
                    // Key and Code together identify a row. GetLanguageProperties treats a default
                    // as already stored when any stored row has the same Key and the same Code
                    // ignoring case, and GetValue looks rows up by that same pair. A new key
                    // therefore needs one entry per code here to be seeded for every language.
                    Key = LanguageEntry.ADDMORE,
                    Value = "ADD MORE",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ADDMORE,
                    Value = "AJOUTER PLUS",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ADDMORE,
                    Value = "AÑADIR MÁS",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region BACK TO CART
                //^ BACK TO CART
                new Language()
                {
                    Key = LanguageEntry.BACKTOCART,
                    Value = "Back To Cart",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.BACKTOCART,
                    Value = "Retour au panier",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.BACKTOCART,
                    Value = "Volver al carrito",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region BROWSE ALL PRODUCTS
                //^ BROWSE ALL PRODUCTS
                new Language()
                {
                    Key = LanguageEntry.BROWSEALLPRODUCTS,
                    Value = "Browse All Products",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.BROWSEALLPRODUCTS,
                    Value = "Parcourir Tous Les Produits",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.BROWSEALLPRODUCTS,
                    Value = "Explorar Todos Los Productos",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CANCEL
                //^ CANCEL
                new Language()
                {
                    Key = LanguageEntry.CANCEL,
                    Value = "Cancel",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CANCEL,
                    Value = "Annuler",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CANCEL,
                    Value = "Cancelar",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CARD
                //^ CARD
                new Language()
                {
                    Key = LanguageEntry.CARD,
                    Value = "Card",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CARD,
                    Value = "Carte",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CARD,
                    Value = "Tarjeta",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CASH
                //^ CASH               
                new Language()
                {
                    Key = LanguageEntry.CASH,
                    Value = "Cash",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CASH,
                    Value = "Pièces",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CASH,
                    Value = "Dinero",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CHECKOUT
                //^ CHECKOUT
                new Language()
                {
                    Key = LanguageEntry.CHECKOUT,
                    Value = "Checkout",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CHECKOUT,
                    Value = "Vérifier",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CHECKOUT,
                    Value = "Verificar",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CLEAR
                //^ CLEAR
                new Language()
                {
                    Key = LanguageEntry.CLEAR,
                    Value = "Clear",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CLEAR,
                    Value = "Annuler",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CLEAR,
                    Value = "Claro",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region CREDIT
                //^ CREDIT
                new Language()
                {
                    Key = LanguageEntry.CREDIT,
                    Value = "Credit",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CREDIT,
                    Value = "Crédit",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.CREDIT,
                    Value = "Crédito",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region DELETE
                //^ DELETE
                new Language()
                {
                    Key = LanguageEntry.DELETE,
                    Value = "Delete",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.DELETE,
                    Value = "Supprimer",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.DELETE,
                    Value = "Borrar",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region DESCRIPTION
                //^ DESCRIPTION
                new Language()
                {
                    Key = LanguageEntry.DESCRIPTION,
                    Value = "Description",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.DESCRIPTION,
                    Value = "Description",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.DESCRIPTION,
                    Value = "Descripción",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region ENGLISH
                //^ ENGLISH
                new Language()
                {
                    Key = LanguageEntry.ENGLISH,
                    Value = "English",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENGLISH,
                    Value = "Anglais",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENGLISH,
                    Value = "Inglés",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region ENJOY
                //^ ENJOY
                new Language()
                {
                    Key = LanguageEntry.ENJOY,
                    Value = "Enjoy!",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENJOY,
                    Value = "Apprécier!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENJOY,
                    Value = "¡Disfrutar!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region ENTERYOURSELECTION
                //^ ENTERYOURSELECTION
                new Language()
                {
                    Key = LanguageEntry.ENTERYOURSELECTION,
                    Value = "Enter Your Selection",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENTERYOURSELECTION,
                    Value = "Faites Votre Sélection",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.ENTERYOURSELECTION,
                    Value = "Ingrese Su Selección",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region FANTASTICSELECTION!
                //^ FANTASTICSELECTION!
                new Language()
                {
                    Key = LanguageEntry.FANTASTICSELECTION,
                    Value = "Fantastic Selection",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.FANTASTICSELECTION,
                    Value = "Sélection Fantastique!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.FANTASTICSELECTION,
                    Value = "Fantástica Selección!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region FRENCH
                //^ FRENCH
                new Language()
                {
                    Key = LanguageEntry.FRENCH,
                    Value = "French",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.FRENCH,
                    Value = "Français",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.FRENCH,
                    Value = "Francés",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region HANGTIGHT!
                //^ HANGTIGHT!
                new Language()
                {
                    Key = LanguageEntry.HANGTIGHT,
                    Value = "Hang" + Environment.NewLine + "Tight!",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.HANGTIGHT,
                    Value = "Tenir" + Environment.NewLine + "Fermement!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.HANGTIGHT,
                    Value = "Colgar" + Environment.NewLine + "Apretado!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region INSERTCREDIT
                //^ INSERTCREDIT
                new Language()
                {
                    Key = LanguageEntry.INSERTCREDIT,
                    Value = "Please Insert Credit" + Environment.NewLine + "and Try Again",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.INSERTCREDIT,
                    Value = "Veuillez insérer" + Environment.NewLine + "un crédit et réessayer",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.INSERTCREDIT,
                    Value = "Por favor inserte crédito" + Environment.NewLine + "e inténtelo nuevamente",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region LOADDEVICES
                //^ LOADDEVICES
                new Language()
                {
                    Key = LanguageEntry.LOADDEVICES,
                    Value = "Loading Please Wait . . .",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.LOADDEVICES,
                    Value = "Chargement, veuillez patienter . . .",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.LOADDEVICES,
                    Value = "Cargando por favor espere . . .",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region MODIFY
                //^ MODIFY
                new Language()
                {
                    Key = LanguageEntry.MODIFY,
                    Value = "Modify",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.MODIFY,
                    Value = "Modifier",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.MODIFY,
                    Value = "Modificar",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region PAYNOW!
                //^ PAYNOW!
                new Language()
                {
                    Key = LanguageEntry.PAYNOW,
                    Value = "Pay Now",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PAYNOW,
                    Value = "Payez maintenant",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PAYNOW,
                    Value = "Pagar ahora",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region PRICE
                //^ PRICE
                new Language()
                {
                    Key = LanguageEntry.PRICE,
                    Value = "Price",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PRICE,
                    Value = "Prix",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PRICE,
                    Value = "Precio",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region PRODUCTS
                //^ PRODUCTS
                new Language()
                {
                    Key = LanguageEntry.PRODUCTS,
                    Value = "Products",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PRODUCTS,
                    Value = "Des Produits",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.PRODUCTS,
                    Value = "Productos",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region QTY
                //^ QTY
                new Language()
                {
                    Key = LanguageEntry.QTY,
                    Value = "QTY",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.QTY,
                    Value = "QTÉ",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.QTY,
                    Value = "CTDAD",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SELECTLANGUAGE
                //^ SELECTLANGUAGE
                new Language()
                {
                    Key = LanguageEntry.SELECTLANGUAGE,
                    Value = "Select Language",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SELECTLANGUAGE,
                    Value = "Choisir la langue",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SELECTLANGUAGE,
                    Value = "Seleccione el idioma",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SELECTION
                //^ SELECTION
                new Language()
                {
                    Key = LanguageEntry.SELECTION,
                    Value = "Selection",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SELECTION,
                    Value = "Sélection",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SELECTION,
                    Value = "Selección",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SHOPPINGCART
                //^ SHOPPINGCART
                new Language()
                {
                    Key = LanguageEntry.SHOPPINGCART,
                    Value = "Shopping Cart",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SHOPPINGCART,
                    Value = "Panier",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SHOPPINGCART,
                    Value = "Carro de la compra",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SNACKTIME
                //^ SNACKTIME
                new Language()
                {
                    Key = LanguageEntry.SNACKTIME,
                    Value = "It's snack time!",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SNACKTIME,
                    Value = "C'est l'heure du goûter!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SNACKTIME,
                    Value = "¡Es hora de merendar!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SPANISH
                //^ SPANISH
                new Language()
                {
                    Key = LanguageEntry.SPANISH,
                    Value = "Spanish",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SPANISH,
                    Value = "Espagnol",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SPANISH,
                    Value = "Español",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region SYSTEMVOLUME
                //^ SYSTEMVOLUME
                new Language()
                {
                    Key = LanguageEntry.SYSTEMVOLUME,
                    Value = "System Volume",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SYSTEMVOLUME,
                    Value = "Volume du système",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.SYSTEMVOLUME,
                    Value = "Volumen del sistema",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region TRANSACTIONCANCELLED
                //^ TRANSACTIONCANCELLED
                new Language()
                {
                    Key = LanguageEntry.TRANSACTIONCANCELLED,
                    Value = "Transaction Cancelled",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.TRANSACTIONCANCELLED,
                    Value = "Transaction Cnnulée",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.TRANSACTIONCANCELLED,
                    Value = "Transacción Cancelada",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region TESTAUDIO
                //^ TESTAUDIO
                new Language()
                {
                    Key = LanguageEntry.TESTAUDIO,
                    Value = "Test Audio",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.TESTAUDIO,
                    Value = "Tester le son",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.TESTAUDIO,
                    Value = "Prueba de audio",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region UCBPRICING
                //^ UCBPRICING
                new Language()
                {
                    Key = LanguageEntry.UCBPRICING,
                    Value = "UCB Pricing",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.UCBPRICING,
                    Value = "Tarifs UCB",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.UCBPRICING,
                    Value = "Precios de la UCB",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region UNABLETOVEND
                //^ UNABLETOVEND
                new Language()
                {
                    Key = LanguageEntry.UNABLETOVEND,
                    Value = "Unable" + Environment.NewLine + "To Vend" + Environment.NewLine,
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.UNABLETOVEND,
                    Value = "Impossible" + Environment.NewLine + "De Vendre" + Environment.NewLine,
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.UNABLETOVEND,
                    Value = "No Se" + Environment.NewLine + "Puede Vender" + Environment.NewLine,
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region VENDING
                //^ VENDING
                new Language()
                {
                    Key = LanguageEntry.VENDING,
                    Value = "Vending",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VENDING,
                    Value = "Vente",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VENDING,
                    Value = "Venta",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region VENTURESETTINGS
                //^ VENTURESETTINGS
                new Language()
                {
                    Key = LanguageEntry.VENTURESETTINGS,
                    Value = "Venture Settings",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VENTURESETTINGS,
                    Value = "Paramètres de l'entreprise",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VENTURESETTINGS,
                    Value = "Configuración de riesgo",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region VIEWPRODUCTSANDPRICING
                //^ VIEWPRODUCTSANDPRICING
                new Language()
                {
                    Key = LanguageEntry.VIEWPRODUCTSANDPRICING,
                    Value = "View Products & Prices",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VIEWPRODUCTSANDPRICING,
                    Value = "Voir les produits et les prix",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.VIEWPRODUCTSANDPRICING,
                    Value = "Ver productos y precios",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region WELCOME!
                //^ WELCOME!
                new Language()
                {
                    Key = LanguageEntry.WELCOME,
                    Value = "Welcome!",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.WELCOME,
                    Value = "Beinvenu!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.WELCOME,
                    Value = "¡Bienvenido!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                },
                #endregion

                #region YOUREDONESELECTIONING
                //^ YOUREDONESELECTIONING
                new Language()
                {
                    Key = LanguageEntry.YOUREDONESELECTIONING,
                    Value = "You've made great selections!",
                    Description = "",
                    Code = ISOLanguage.ENGLISH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.YOUREDONESELECTIONING,
                    Value = "You've made great selections!",
                    Description = "",
                    Code = ISOLanguage.FRENCH.ISO639Code
                },
                new Language()
                {
                    Key = LanguageEntry.YOUREDONESELECTIONING,
                    Value = "You've made great selections!",
                    Description = "",
                    Code = ISOLanguage.SPANISH.ISO639Code
                }
                #endregion
            };
        }

        /// <summary>
        /// Loads the language rows into memory, seeding or repairing the database table as needed;
        /// GetValue returns text only after this has run. Calling it again reloads from the
        /// database and discards the previous in-memory list, including any rows that differed from
        /// the table.
        /// </summary>
        public void Start()
        {
            GetLanguageProperties();
        }

        public void Stop()
        {
            // Only the in-memory list is emptied and stored rows stay. Until Start runs again,
            // GetValue returns an empty string for every key.
            properties.Clear();
        }

        /// <summary>
        /// Deletes every stored language row and commits. The in-memory properties list is left as
        /// it is, so GetValue keeps returning the old text until the next Start, which then finds
        /// an empty table and reseeds it from the defaults.
        /// </summary>
        public void ResetLanguages()
        {
            // The context lives only for this call and is disposed when the using block ends,
            // including on the early returns inside it.
            using (EFDBContext db = new EFDBContext())
            {
                try
                {
                    // Select(x => x) is an identity projection; ToList runs the query and loads
                    // every row so that RemoveRange can mark each one for deletion.
                    var lp = db.Languages.Select(x => x).ToList();
                    db.Languages.RemoveRange(lp);
                    db.SaveChanges();
                    return;

                }
                catch(Exception ex)
                {
                    // Any exception is written to the console and swallowed; the caller gets no
                    // signal that the reset did not happen.
                    Console.WriteLine("There was an error while attempting to reset language values"+ Environment.NewLine + ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Reconciles the database table with the built-in defaults and leaves the result in
        /// properties. There are three outcomes: a non-empty table is kept and any missing key and
        /// code pairs are added from the defaults; an empty table is filled with all defaults; and
        /// any exception in either path wipes the table and reseeds it. Outside that failure path,
        /// stored values are not overwritten by defaults, so text changed in the database wins over
        /// the built-in text.
        /// </summary>
        public void GetLanguageProperties()
        {
            using (EFDBContext db = new EFDBContext())
            {
                try
                {
                    // Replaces the in-memory list with every stored row, in the order the database
                    // returns them. That order decides which row GetValue finds first when a key
                    // and code pair is stored more than once.
                    properties = db.Languages.ToList();

                    if(properties != null && properties.Any())
                    {
                        // A default counts as missing when no stored row has the same Key and the
                        // same Code after uppercasing both; Value is not compared. Example: stored
                        // rows hold en-US and FR-FR for CANCEL, so the en-US and fr-FR defaults
                        // match and only the es-ES CANCEL default lands in diff. A stored row with
                        // a null Code makes ToUpper throw, which sends control to the catch block.
                        var diff = defaults.Where(x => !properties.Where(d => d.Key == x.Key && d.Code.ToUpper() == x.Code.ToUpper()).Any()).ToList();
                        if (diff != null && diff.Any())
                        {
                            // The same default objects go into the in-memory list and to the
                            // context, so after SaveChanges properties matches the table. Stored
                            // duplicates and rows for keys absent from the defaults are kept as
                            // they are, and the appended defaults come after all stored rows in
                            // list order.
                            properties.AddRange(diff);
                            db.Languages.AddRange(diff);
                            db.SaveChanges();
                        }                      
                    }
                    else
                    {
                        // A copy of the defaults, so that Stop emptying properties leaves the
                        // defaults for a later reseed.
                        properties = defaults.ToList();
                        // Seeds the empty table with every default row in a single SaveChanges.
                        db.Languages.AddRange(properties);
                        db.SaveChanges();
                    }
                }
                catch(Exception ex)
                {
                    // Recovery path for any failure while loading or merging: the table is emptied
                    // and rebuilt from the defaults, so any stored changes to values are lost.
                    // This block has no try of its own, so an exception thrown during the recovery
                    // leaves the method and reaches the caller of Start.
                    Console.WriteLine("Languages instance was reset");
                    Console.WriteLine(ex.Message ?? "");

                    // The delete is committed by its own SaveChanges before the defaults are
                    // added, so the reseed starts from an empty table.
                    var lp = db.Languages.Select(x => x).ToList();
                    db.Languages.RemoveRange(lp);
                    db.SaveChanges();

                    // Ends in the same state as the empty-table branch: properties is a new list
                    // of the default rows, and the table holds those same rows.
                    properties = defaults.ToList();
                    db.Languages.AddRange(properties);
                    db.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Returns the text for keyName in the current language, uppercased when toUpper is true,
        /// or an empty string when nothing matches. An empty result therefore covers an undefined
        /// enum value, a call before Start or after Stop, and a key with no row for the current
        /// code. Example: with fr-FR current, PAYNOW with toUpper true gives "PAYEZ MAINTENANT".
        /// </summary>
        public string GetValue(LanguageEntry keyName, bool toUpper = false)
        {

            // Values cast from an integer that match no declared LanguageEntry member skip the
            // search entirely and return an empty string.
            if (Enum.IsDefined(keyName))
            {
                // Scans the whole list on each call. Codes are compared after uppercasing both
                // sides, so a stored "FR-FR" matches the current "fr-FR". When a pair appears more
                // than once, FirstOrDefault takes the first in list order, and database rows come
                // before any defaults appended by the merge.
                var prop = properties.Where(x => x.Key == keyName && x.Code.ToUpper() == selectedLanguage.ISO639Code.ToUpper()).FirstOrDefault();
                if (prop != null)
                {
                    // ToUpper without arguments uses the current culture's casing rules, which
                    // also cover accented letters, so "Crédit" becomes "CRÉDIT".
                    if (toUpper)
                        return prop.Value.ToUpper();
                    else
                        return prop.Value;
                }
            }

            // Every lookup that finds no row ends here, returning string.Empty rather than null.
            return string.Empty;
        }
    }
}
