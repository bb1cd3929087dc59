using System.Collections.Generic;

namespace WelvoLin.Cpm;

/// <summary>นิยามช่องข้อมูล 1 ช่องของหมวดงาน</summary>
public sealed class CatField
{
    /// <summary>
    /// Key, Label, Type and Geometry describe one field; Options and Data hold its choices and
    /// default value.
    /// </summary>
    public string Key, Label, Type, Geometry; public List<string> Options = new(); public object Data;
    public bool Cnt; public bool NotApplicable; public string Nominal;
    /// <summary>
    /// OptionList, Dependencies and ListIndex start null, unlike Options.
    /// </summary>
    public List<string> OptionList, Dependencies; public Dictionary<string, int> ListIndex;
}
