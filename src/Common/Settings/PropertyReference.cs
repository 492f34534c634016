/*
 * Ties a reflected property to one target object so it can be read and written directly; GetValue
 * casts the boxed result and throws when the types differ.
 */
using System;
using System.Reflection;

namespace LorleLix.Common.Settings;

public class PropertyReference
{
    public PropertyInfo PropertyInfo { get; }
    public object Object { get; }

    public PropertyReference(PropertyInfo propertyInfo, object @object)
    {
        PropertyInfo = propertyInfo;
        Object = @object;
    }

    public void SetValue<T>(T value)
    {
        PropertyInfo.SetValue(Object, value);
    }

    public T GetValue<T>()
    {
        return (T)PropertyInfo.GetValue(Object);
    }
}
