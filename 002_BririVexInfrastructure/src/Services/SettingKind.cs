/*
 * Lists the kinds of setting field, each of which selects an input control.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>نوع حقل الإعداد: يحدد عنصر واجهة الإدخال (تعديل خاصية لا شكل صفحة).</summary>
public enum SettingKind
{
    Bool,
    Number,
    Select,
    Text,
    TextArea,
    Secret, // نص مقنّع مع عين: لا يُعرَض ولا يُلمس إن لم تتغير قيمته
}
