/*
 * Wraps one setting's get and set delegates so a UI entry can read and write the setting without
 * knowing where the value is stored. Each factory fills one typed getter/setter pair and leaves
 * the other three pairs null. Only that type's TryGet and TrySet methods succeed; the rest return
 * false and give a default out value. A caller can therefore probe types in order, as the slider
 * entry does by trying float before int.
 */
using System;
using UnityEngine;

/// <summary>
/// Binding wrapper that connects a UI entry to a game-side setting storage.
/// </summary>
public sealed class UISettingBinding
{
    /// <summary>
    /// At most one of these four pairs is non-null for any instance. The factory that was called
    /// decides which pair, not the Type value.
    /// </summary>
    private readonly Func<int> intGetter;
    private readonly Action<int> intSetter;
    private readonly Func<bool> boolGetter;
    private readonly Action<bool> boolSetter;
    private readonly Func<float> floatGetter;
    private readonly Action<float> floatSetter;
    private readonly Func<string> stringGetter;
    private readonly Action<string> stringSetter;

    /// <summary>
    /// The constructor is private, so every instance comes from one of the typed factories below.
    /// </summary>
    private UISettingBinding(
        string id,
        UISettingEntryType type,
        Func<int> intGetter,
        Action<int> intSetter,
        Func<bool> boolGetter,
        Action<bool> boolSetter,
        Func<float> floatGetter,
        Action<float> floatSetter,
        Func<string> stringGetter,
        Action<string> stringSetter)
    {
        Id = id;
        Type = type;
        this.intGetter = intGetter;
        this.intSetter = intSetter;
        this.boolGetter = boolGetter;
        this.boolSetter = boolSetter;
        this.floatGetter = floatGetter;
        this.floatSetter = floatSetter;
        this.stringGetter = stringGetter;
        this.stringSetter = stringSetter;
    }

    public string Id { get; }

    /// <summary>
    /// Type is stored as given. It is never checked against which delegate pair was filled.
    /// </summary>
    public UISettingEntryType Type { get; }

    public static UISettingBinding CreateInt(string id, UISettingEntryType type, Func<int> getter, Action<int> setter)
    {
        return new UISettingBinding(id, type, getter, setter, null, null, null, null, null, null);
    }

    public static UISettingBinding CreateBool(string id, UISettingEntryType type, Func<bool> getter, Action<bool> setter)
    {
        return new UISettingBinding(id, type, null, null, getter, setter, null, null, null, null);
    }

    public static UISettingBinding CreateFloat(string id, UISettingEntryType type, Func<float> getter, Action<float> setter)
    {
        return new UISettingBinding(id, type, null, null, null, null, getter, setter, null, null);
    }

    public static UISettingBinding CreateString(string id, UISettingEntryType type, Func<string> getter, Action<string> setter)
    {
        return new UISettingBinding(id, type, null, null, null, null, null, null, getter, setter);
    }

    /// <summary>
    /// Returns false with value 0 when the binding was not made by CreateInt. Otherwise it calls
    /// the getter on each request, so the value is read live from storage rather than cached.
    /// </summary>
    public bool TryGetInt(out int value)
    {
        if (intGetter == null)
        {
            value = 0;
            return false;
        }

        value = intGetter();
        return true;
    }

    /// <summary>
    /// Returns false without side effects when there is no int setter. That includes a CreateInt
    /// binding that was given a null setter but a working getter.
    /// </summary>
    public bool TrySetInt(int value)
    {
        if (intSetter == null)
        {
            return false;
        }

        intSetter(value);
        return true;
    }

    public bool TryGetBool(out bool value)
    {
        if (boolGetter == null)
        {
            value = false;
            return false;
        }

        value = boolGetter();
        return true;
    }

    public bool TrySetBool(bool value)
    {
        if (boolSetter == null)
        {
            return false;
        }

        boolSetter(value);
        return true;
    }

    public bool TryGetFloat(out float value)
    {
        if (floatGetter == null)
        {
            value = 0f;
            return false;
        }

        value = floatGetter();
        return true;
    }

    public bool TrySetFloat(float value)
    {
        if (floatSetter == null)
        {
            return false;
        }

        floatSetter(value);
        return true;
    }

    /// <summary>
    /// The out value is null on failure, but a working getter may also return null. Check the
    /// return value to tell the two cases apart, not the string.
    /// </summary>
    public bool TryGetString(out string value)
    {
        if (stringGetter == null)
        {
            value = null;
            return false;
        }

        value = stringGetter();
        return true;
    }

    public bool TrySetString(string value)
    {
        if (stringSetter == null)
        {
            return false;
        }

        stringSetter(value);
        return true;
    }
}
