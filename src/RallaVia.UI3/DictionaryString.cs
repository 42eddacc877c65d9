/*
 * Swaps the application's localized string resources and thread cultures at runtime. Apply finds
 * the merged dictionary whose source mentions DictionaryString.xaml and replaces its contents with
 * the English defaults plus the requested culture's file. It then sets all four culture properties
 * and refreshes the main window's style.
 */
using System;
using System.Globalization;
using System.Windows;

namespace RallaVia.UI3;

/// <summary>
/// Linking function for DictionaryString resource dictionary, to get all actual language data.
/// 字典檔連動功能，可以取得所有真正的語系；區域化請先掛 <see cref="DictionaryString"/>
/// </summary>
internal static class DictionaryString
{
    public static ResourceDictionary Default()
        => Load("en-US");
    public static ResourceDictionary Load(string lang) {
#pragma warning disable 436 //裝配件...已包含與輸入裝配件之型別相衝突的型別。
        // The culture name becomes part of the pack URI, so "zh-TW" loads
        // lib/DictionaryString.zh-TW.xaml.
        return new ResourceDictionary { Source = new Uri("/RallaVia.UI3;component/lib/DictionaryString." + lang + ".xaml", UriKind.Relative) };
#pragma warning restore 436
    }

    public static ResourceDictionary? Find(Application app)
        => Find(app.Resources, "DictionaryString.xaml");

    public static ResourceDictionary? Find(this ResourceDictionary dict, string name) {
        // Matches by substring of the original source and searches depth-first, so the first hit
        // wins.
        if (dict.Source != null && dict.Source.OriginalString.Contains(name))
            return dict;
        else foreach (ResourceDictionary item in dict.MergedDictionaries) {
            var found = Find(item, name);
            if (found != null)
                return found;
        }
        return null;
    }

    public static void Apply(this Application app, CultureInfo info) {
        ResourceDictionary? dict = Find(app);

        dict?.MergedDictionaries.Clear();
        // English goes in first so that keys missing from the culture file fall back to it,
        // because later merged dictionaries take precedence.
        dict?.MergedDictionaries.Add(Default());
        if (dict != null)
            dict.MergedDictionaries.Add(Load(info.Name)); //存放在DictionaryString裡面的資料

        CultureInfo.CurrentCulture = info; //啟動程序預設系統語系，此時對系統環境變更其目前使用者的文化特性。
        CultureInfo.CurrentUICulture = info; //啟動程序預設系統語系，此時對系統環境變更其圖形使用者介面使目前的執行緒執行語系。
        CultureInfo.DefaultThreadCurrentCulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info; //設定應用程式網域的所有執行緒的預設文化特性

        app.MainWindow?.UpdateDefaultStyle();
    }
}
