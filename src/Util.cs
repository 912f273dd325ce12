/*
 * Parses text such as "(1.5, 2, -3)" into a Vector3 or Quaternion by trimming the outer
 * parentheses, splitting on commas and reading each part in invariant culture.
 */
using System.Globalization;
using UnityEngine;

internal class Util
{
    public static Vector3 ParseVector3(string s)
    {
        // Trim removes only leading and trailing parentheses. float.Parse accepts the space after
        // each comma.
        s = s.Trim('(', ')');
        var parts = s.Split(',');
        return new Vector3(
            float.Parse(parts[0], CultureInfo.InvariantCulture),
            float.Parse(parts[1], CultureInfo.InvariantCulture),
            float.Parse(parts[2], CultureInfo.InvariantCulture)
        );
    }

    public static Quaternion ParseQuaternion(string s)
    {
        s = s.Trim('(', ')');
        var parts = s.Split(',');
        return new Quaternion(
            float.Parse(parts[0], CultureInfo.InvariantCulture),
            float.Parse(parts[1], CultureInfo.InvariantCulture),
            float.Parse(parts[2], CultureInfo.InvariantCulture),
            float.Parse(parts[3], CultureInfo.InvariantCulture)
        );
    }
}
