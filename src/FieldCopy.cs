/*
 * Copies the instance fields of T from one component to another by reflection, skipping constant
 * and readonly fields.
 */
using System.Reflection;
using UnityEngine;

namespace SCPItems;

internal static class FieldCopy
{
    internal static void Values<T>(T from, T to) where T : Component
    {
        foreach (var field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.IsLiteral || field.IsInitOnly)
            {
                continue;
            }

            var value = field.GetValue(from);
            if (value is Object unity)
            {
                // Only live Unity objects that are neither Components nor GameObjects, such as
                // assets, are copied across; value types and strings are copied too, and all other
                // references are left untouched.
                if (unity && unity is not Component and not GameObject)
                {
                    field.SetValue(to, value);
                }
            }
            else if (field.FieldType.IsValueType || field.FieldType == typeof(string))
            {
                field.SetValue(to, value);
            }
        }
    }
}
