using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using WelvoLin.Parameter;
using System;
using System.Collections.Generic;

namespace WelvoLin.Cpm
{
    public static partial class BoqCatalog
    {
        /// <summary>
        /// Revit finds an extensible-storage schema by its GUID, so data saved under this value is
        /// not found if the GUID changes.
        /// </summary>
        static readonly Guid SCHEMA = new Guid("443996EC-C31C-4B61-91B7-8D9B2CEE4F17");
        /// <summary>
        /// Each column pairs a key with a header, a column group and the Revit storage type its
        /// value is kept as. Columns are listed grouped: general, then plant, unit price and pay
        /// outputs.
        /// </summary>
        public static readonly List<CatTable> Tables = new List<CatTable>()
        {
            new CatTable {
                // The id is the short key for this table; the name is only display text.
                id = "ConvP",
                name = "Conventional Pile (2020 Version)",
                treeNo = "02 03 31",
                columns = new List<CatTableColumn>{
                    new CatTableColumn("itemDescription", "Item Description", TableCol.General, StorageType.String),
                    new CatTableColumn("cptGrade", "Grade"               , TableCol.General, StorageType.String),
                    new CatTableColumn("pileQty"    , "Qty."             , TableCol.General, StorageType.Integer),
                    new CatTableColumn("servicePer" , "Services"         , TableCol.General, StorageType.String),

                    new CatTableColumn("eqmtConcrete", "Concrete"     , TableCol.Plant, StorageType.Double,  true),
                    new CatTableColumn("eqmtSteelRc", "Reinforce Steel", TableCol.Plant, StorageType.Double,  true),
                    new CatTableColumn("eqmtSteelPs", "Prestress Steel", TableCol.Plant, StorageType.Double),
                    new CatTableColumn("eqmtStump"  , "Stump Equip."   , TableCol.Plant, StorageType.Double,  true),
                    new CatTableColumn("eqmtTransport", "Transport Lv.", TableCol.Plant, StorageType.Integer, true),
                    new CatTableColumn("unitPrice"  , "Unit Price (Mat'l&Plant)", TableCol.UnitPrice, StorageType.Double),
                    new CatTableColumn("payLimit"   , "Pay (Pay Limit)"   , TableCol.OutputEnd, StorageType.Double),
                    new CatTableColumn("payNormal"  , "Pay (Normal)"      , TableCol.OutputEnd, StorageType.Double),
                    new CatTableColumn("payTotal"   , "Total (Pay Limit)" , TableCol.OutputEnd, StorageType.Double),
                }
            },
        };

        /// <summary>
        /// The outer list is positional: concrete grades come first, then pile sizes. Inserting a
        /// list in front shifts the position of both.
        /// </summary>
        public static readonly List<List<String>> Lists = new List<List<String>>()
        {
            new List<string>() {"H250", "H300", "H350", "H380", "H400", "H450", "H500", "H600" },
            new List<string>() {"A750F490", "A750F560", "A800F560", "A850F560", "A900F560", "A900F630", "A1000F630", "A1000F700", "A1100F700", "A1100F790" },
        };
    }
}
