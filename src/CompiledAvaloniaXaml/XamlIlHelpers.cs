/*
 * Supplies IPropertyInfo descriptors for properties of WriteOffViewModel, WriteOffReasonOption,
 * WriteOffLineViewModel, StockItemDto and RootViewModel, so each property can be read or written
 * through object-typed delegates that cast straight to the concrete type. Each public accessor
 * returns a descriptor kept in its own static field: the first call builds it and later calls
 * return that same instance. A descriptor pairs the property name with a static getter, an
 * optional static setter and the property's declared type. Entries built with a null setter only
 * read their property, while those with a setter also let values be written back into the object.
 */
using System.Collections.ObjectModel;
using Avalonia.Data.Core;
using CommunityToolkit.Mvvm.Input;
using EldeVex.Core.Networking.Dto;
using EldeVex.Features.Shell;
using EldeVex.Features.Supplies;

namespace CompiledAvaloniaXaml
{
    internal partial class XamlIlHelpers
    {
        /// <summary>
        /// Returns the cached descriptor for CancelCommand, passing swd as the getter and no
        /// setter, so the command can be fetched but never replaced through this descriptor.
        /// </summary>
        public static IPropertyInfo swe()
        {
            // A non-null field means an earlier call already built the descriptor, so it is
            // returned as is and no second instance is made.
            if (oxd != null)
            {
                return oxd;
            }
            oxd = new ClrPropertyInfo("CancelCommand", swd, null, typeof(IRelayCommand));
            return oxd;
        }

        /// <summary>
        /// Getter delegates take object because ClrPropertyInfo stores untyped delegates; a target
        /// of any other type makes the cast throw InvalidCastException rather than return a
        /// default.
        /// </summary>
        private static object GetIsSubmitting(object target)
        {
            return ((WriteOffViewModel)target).IsSubmitting;
        }

        /// <summary>
        /// The cast unboxes the value, so a null value throws NullReferenceException and a boxed
        /// value of another type, such as an int, throws InvalidCastException instead of being
        /// converted.
        /// </summary>
        private static void SetIsSubmitting(object target, object value)
        {
            ((WriteOffViewModel)target).IsSubmitting = (bool)value;
        }

        public static IPropertyInfo swh()
        {
            if (oxe != null)
            {
                return oxe;
            }
            // IsSubmitting gets both a getter and a setter, so unlike the command entries it can
            // be written back into the view model.
            oxe = new ClrPropertyInfo("IsSubmitting", GetIsSubmitting, SetIsSubmitting, typeof(bool));
            return oxe;
        }

        private static object GetShowShiftWarning(object target)
        {
            return ((WriteOffViewModel)target).ShowShiftWarning;
        }

        public static IPropertyInfo swj()
        {
            if (oxf != null)
            {
                return oxf;
            }
            // No setter is passed, so ShowShiftWarning is exposed for reading only.
            oxf = new ClrPropertyInfo("ShowShiftWarning", GetShowShiftWarning, null, typeof(bool));
            return oxf;
        }

        private static object GetReasons(object target)
        {
            return ((WriteOffViewModel)target).Reasons;
        }

        public static IPropertyInfo swl()
        {
            if (oxg != null)
            {
                return oxg;
            }
            // The declared type is the generic ObservableCollection<WriteOffReasonOption>, so the
            // descriptor reports that element type whatever collection instance the getter
            // returns.
            oxg = new ClrPropertyInfo("Reasons", GetReasons, null, typeof(ObservableCollection<WriteOffReasonOption>));
            return oxg;
        }

        /// <summary>
        /// Targets an individual WriteOffReasonOption rather than the view model, so it must be
        /// given an item of the Reasons collection.
        /// </summary>
        private static object GetReasonIsSelected(object target)
        {
            return ((WriteOffReasonOption)target).IsSelected;
        }

        /// <summary>
        /// Writes the option's own IsSelected flag directly; nothing here touches other options in
        /// Reasons, so keeping selections consistent is up to the option or view model code.
        /// </summary>
        private static void SetReasonIsSelected(object target, object value)
        {
            ((WriteOffReasonOption)target).IsSelected = (bool)value;
        }

        public static IPropertyInfo swo()
        {
            if (oxh != null)
            {
                return oxh;
            }
            oxh = new ClrPropertyInfo("IsSelected", GetReasonIsSelected, SetReasonIsSelected, typeof(bool));
            return oxh;
        }

        private static object GetReasonTitle(object target)
        {
            return ((WriteOffReasonOption)target).Title;
        }

        public static IPropertyInfo swq()
        {
            if (oxi != null)
            {
                return oxi;
            }
            // Title is read-only here, so reason labels can be shown but not edited through this
            // descriptor.
            oxi = new ClrPropertyInfo("Title", GetReasonTitle, null, typeof(string));
            return oxi;
        }

        private static object GetSelectReasonCommand(object target)
        {
            return ((WriteOffViewModel)target).SelectReasonCommand;
        }

        public static IPropertyInfo sws()
        {
            if (oxj != null)
            {
                return oxj;
            }
            // The declared type is IRelayCommand<WriteOffReasonOption>, the command that takes a
            // reason option as its parameter.
            oxj = new ClrPropertyInfo("SelectReasonCommand", GetSelectReasonCommand, null, typeof(IRelayCommand<WriteOffReasonOption>));
            return oxj;
        }

        private static object GetLinesNote(object target)
        {
            return ((WriteOffViewModel)target).LinesNote;
        }

        public static IPropertyInfo swu()
        {
            if (oxk != null)
            {
                return oxk;
            }
            oxk = new ClrPropertyInfo("LinesNote", GetLinesNote, null, typeof(string));
            return oxk;
        }

        private static object GetLines(object target)
        {
            return ((WriteOffViewModel)target).Lines;
        }

        public static IPropertyInfo sww()
        {
            if (oxl != null)
            {
                return oxl;
            }
            // Lines is read-only, so rows are added and removed by changing the collection, never
            // by assigning a new one through this descriptor.
            oxl = new ClrPropertyInfo("Lines", GetLines, null, typeof(ObservableCollection<WriteOffLineViewModel>));
            return oxl;
        }

        private static object GetLineOptions(object target)
        {
            return ((WriteOffLineViewModel)target).Options;
        }

        /// <summary>
        /// Options lives on each WriteOffLineViewModel, so every line holds its own list of
        /// StockItemDto choices.
        /// </summary>
        public static IPropertyInfo swy()
        {
            if (oxm != null)
            {
                return oxm;
            }
            oxm = new ClrPropertyInfo("Options", GetLineOptions, null, typeof(ObservableCollection<StockItemDto>));
            return oxm;
        }

        private static object GetLineSelected(object target)
        {
            return ((WriteOffLineViewModel)target).Selected;
        }

        /// <summary>
        /// A reference cast, so a null value passes through and clears the selection, while a
        /// non-StockItemDto value throws InvalidCastException.
        /// </summary>
        private static void SetLineSelected(object target, object value)
        {
            ((WriteOffLineViewModel)target).Selected = (StockItemDto)value;
        }

        public static IPropertyInfo sxb()
        {
            if (oxn != null)
            {
                return oxn;
            }
            // Selected is writable so that picking a stock item can be stored back on the line.
            oxn = new ClrPropertyInfo("Selected", GetLineSelected, SetLineSelected, typeof(StockItemDto));
            return oxn;
        }

        private static object GetStockItemName(object target)
        {
            return ((StockItemDto)target).Name;
        }

        /// <summary>
        /// Writes straight into the StockItemDto, so an edit made here changes that record object
        /// and any other holder of the same reference sees it.
        /// </summary>
        private static void SetStockItemName(object target, object value)
        {
            ((StockItemDto)target).Name = (string)value;
        }

        public static IPropertyInfo sxe()
        {
            if (oxo != null)
            {
                return oxo;
            }
            oxo = new ClrPropertyInfo("Name", GetStockItemName, SetStockItemName, typeof(string));
            return oxo;
        }

        private static object GetStockItemUnit(object target)
        {
            return ((StockItemDto)target).Unit;
        }

        private static void SetStockItemUnit(object target, object value)
        {
            ((StockItemDto)target).Unit = (string)value;
        }

        public static IPropertyInfo sxh()
        {
            if (oxp != null)
            {
                return oxp;
            }
            // Unit on StockItemDto is writable, while UnitName on the line descriptor below is
            // read-only.
            oxp = new ClrPropertyInfo("Unit", GetStockItemUnit, SetStockItemUnit, typeof(string));
            return oxp;
        }

        private static object GetLineQuantityText(object target)
        {
            return ((WriteOffLineViewModel)target).QuantityText;
        }

        /// <summary>
        /// A string cast accepts null, so clearing the field stores null instead of throwing.
        /// </summary>
        private static void SetLineQuantityText(object target, object value)
        {
            ((WriteOffLineViewModel)target).QuantityText = (string)value;
        }

        public static IPropertyInfo sxk()
        {
            if (oxq != null)
            {
                return oxq;
            }
            // QuantityText is kept as a string and carries no numeric type, so any text is written
            // back unchanged.
            oxq = new ClrPropertyInfo("QuantityText", GetLineQuantityText, SetLineQuantityText, typeof(string));
            return oxq;
        }

        private static object GetLineUnitName(object target)
        {
            return ((WriteOffLineViewModel)target).UnitName;
        }

        public static IPropertyInfo sxm()
        {
            if (oxr != null)
            {
                return oxr;
            }
            oxr = new ClrPropertyInfo("UnitName", GetLineUnitName, null, typeof(string));
            return oxr;
        }

        private static object GetLineCanRemove(object target)
        {
            return ((WriteOffLineViewModel)target).CanRemove;
        }

        /// <summary>
        /// CanRemove can be set through the descriptor as well as read, unlike most other line
        /// properties here.
        /// </summary>
        private static void SetLineCanRemove(object target, object value)
        {
            ((WriteOffLineViewModel)target).CanRemove = (bool)value;
        }

        public static IPropertyInfo sxp()
        {
            if (oxs != null)
            {
                return oxs;
            }
            oxs = new ClrPropertyInfo("CanRemove", GetLineCanRemove, SetLineCanRemove, typeof(bool));
            return oxs;
        }

        private static object GetRemoveLineCommand(object target)
        {
            return ((WriteOffViewModel)target).RemoveLineCommand;
        }

        public static IPropertyInfo sxr()
        {
            if (oxt != null)
            {
                return oxt;
            }
            // RemoveLineCommand is declared on WriteOffViewModel and typed to take a
            // WriteOffLineViewModel parameter, so it must be read from the view model, not from a
            // line.
            oxt = new ClrPropertyInfo("RemoveLineCommand", GetRemoveLineCommand, null, typeof(IRelayCommand<WriteOffLineViewModel>));
            return oxt;
        }

        private static object GetLineIsOverStock(object target)
        {
            return ((WriteOffLineViewModel)target).IsOverStock;
        }

        public static IPropertyInfo sxt()
        {
            if (oxu != null)
            {
                return oxu;
            }
            // IsOverStock is read-only, so the over-stock state is only shown through this
            // descriptor.
            oxu = new ClrPropertyInfo("IsOverStock", GetLineIsOverStock, null, typeof(bool));
            return oxu;
        }

        private static object GetLineStockHint(object target)
        {
            return ((WriteOffLineViewModel)target).StockHint;
        }

        public static IPropertyInfo sxv()
        {
            if (oxv != null)
            {
                return oxv;
            }
            // StockHint is read-only text belonging to each line.
            oxv = new ClrPropertyInfo("StockHint", GetLineStockHint, null, typeof(string));
            return oxv;
        }

        private static object GetAddLineCommand(object target)
        {
            return ((WriteOffViewModel)target).AddLineCommand;
        }

        public static IPropertyInfo sxx()
        {
            if (oxw != null)
            {
                return oxw;
            }
            // AddLineCommand is a plain IRelayCommand, so unlike the remove command it takes no
            // typed parameter.
            oxw = new ClrPropertyInfo("AddLineCommand", GetAddLineCommand, null, typeof(IRelayCommand));
            return oxw;
        }

        private static object GetTotalFormatted(object target)
        {
            return ((WriteOffViewModel)target).TotalFormatted;
        }

        public static IPropertyInfo sxz()
        {
            if (oxx != null)
            {
                return oxx;
            }
            // TotalFormatted is a read-only string, so the total is shown as already formatted
            // text.
            oxx = new ClrPropertyInfo("TotalFormatted", GetTotalFormatted, null, typeof(string));
            return oxx;
        }

        private static object GetComment(object target)
        {
            return ((WriteOffViewModel)target).Comment;
        }

        /// <summary>
        /// A null value casts to a null string, so an empty comment may be stored as null.
        /// </summary>
        private static void SetComment(object target, object value)
        {
            ((WriteOffViewModel)target).Comment = (string)value;
        }

        public static IPropertyInfo syc()
        {
            if (oxy != null)
            {
                return oxy;
            }
            // Comment has both delegates, so edits to it flow back into WriteOffViewModel.
            oxy = new ClrPropertyInfo("Comment", GetComment, SetComment, typeof(string));
            return oxy;
        }

        private static object GetHasValidationHint(object target)
        {
            return ((WriteOffViewModel)target).HasValidationHint;
        }

        public static IPropertyInfo sye()
        {
            if (oxz != null)
            {
                return oxz;
            }
            // HasValidationHint and ValidationHint are separate read-only entries, one flag and
            // one text.
            oxz = new ClrPropertyInfo("HasValidationHint", GetHasValidationHint, null, typeof(bool));
            return oxz;
        }

        private static object GetValidationHint(object target)
        {
            return ((WriteOffViewModel)target).ValidationHint;
        }

        public static IPropertyInfo syg()
        {
            if (oya != null)
            {
                return oya;
            }
            oya = new ClrPropertyInfo("ValidationHint", GetValidationHint, null, typeof(string));
            return oya;
        }

        private static object GetHasError(object target)
        {
            return ((WriteOffViewModel)target).HasError;
        }

        public static IPropertyInfo syi()
        {
            if (oyb != null)
            {
                return oyb;
            }
            // HasError is read-only while ErrorMessage below is writable, so the message can be
            // set through a descriptor but the flag cannot.
            oyb = new ClrPropertyInfo("HasError", GetHasError, null, typeof(bool));
            return oyb;
        }

        private static object GetErrorMessage(object target)
        {
            return ((WriteOffViewModel)target).ErrorMessage;
        }

        /// <summary>
        /// Accepts null through the string cast, so the message can be cleared via this setter.
        /// </summary>
        private static void SetErrorMessage(object target, object value)
        {
            ((WriteOffViewModel)target).ErrorMessage = (string)value;
        }

        public static IPropertyInfo syl()
        {
            if (oyc != null)
            {
                return oyc;
            }
            oyc = new ClrPropertyInfo("ErrorMessage", GetErrorMessage, SetErrorMessage, typeof(string));
            return oyc;
        }

        private static object GetSubmitTitle(object target)
        {
            return ((WriteOffViewModel)target).SubmitTitle;
        }

        public static IPropertyInfo syn()
        {
            if (oyd != null)
            {
                return oyd;
            }
            oyd = new ClrPropertyInfo("SubmitTitle", GetSubmitTitle, null, typeof(string));
            return oyd;
        }

        private static object GetSubmitCommand(object target)
        {
            return ((WriteOffViewModel)target).SubmitCommand;
        }

        public static IPropertyInfo syp()
        {
            if (oye != null)
            {
                return oye;
            }
            // Declared as IAsyncRelayCommand, so submitting goes through an asynchronous command,
            // not the plain IRelayCommand used for cancel and add.
            oye = new ClrPropertyInfo("SubmitCommand", GetSubmitCommand, null, typeof(IAsyncRelayCommand));
            return oye;
        }

        /// <summary>
        /// Content is held as object, so the getter returns whatever value RootViewModel holds with
        /// no cast of the result.
        /// </summary>
        private static object GetRootContent(object target)
        {
            return ((RootViewModel)target).Content;
        }

        /// <summary>
        /// The value is assigned without any cast, so any object, null included, can be stored in
        /// Content.
        /// </summary>
        private static void SetRootContent(object target, object value)
        {
            ((RootViewModel)target).Content = value;
        }

        public static IPropertyInfo sys()
        {
            if (oyf != null)
            {
                return oyf;
            }
            // The declared type is object, matching the untyped Content property, so the
            // descriptor gives no narrower type.
            oyf = new ClrPropertyInfo("Content", GetRootContent, SetRootContent, typeof(object));
            return oyf;
        }

        private static object GetRootHasDisplay(object target)
        {
            return ((RootViewModel)target).HasDisplay;
        }

        public static IPropertyInfo syu()
        {
            if (oyg != null)
            {
                return oyg;
            }
            // HasDisplay is read-only while Display below is writable.
            oyg = new ClrPropertyInfo("HasDisplay", GetRootHasDisplay, null, typeof(bool));
            return oyg;
        }

        private static object GetRootDisplay(object target)
        {
            return ((RootViewModel)target).Display;
        }

        /// <summary>
        /// Like Content, Display takes any object and null without a cast.
        /// </summary>
        private static void SetRootDisplay(object target, object value)
        {
            ((RootViewModel)target).Display = value;
        }

        public static IPropertyInfo syx()
        {
            if (oyh != null)
            {
                return oyh;
            }
            // Display gets both delegates and the object type, the same shape as the Content
            // entry.
            oyh = new ClrPropertyInfo("Display", GetRootDisplay, SetRootDisplay, typeof(object));
            return oyh;
        }
    }
}
