/*
 * Looks a serialized type name up by full name among six session types, ignoring the assembly
 * name, and throws SerializationException for any other name, so deserialization stops before an
 * object of that type is made.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

// lets a BinaryFormatter read a session file's own types only, whichever build wrote them
public class SessionFileBinder : SerializationBinder
{
    private static readonly Type[] sessionTypes =
    {
        typeof(Session), typeof(Session.AudioFile), typeof(Session.TextSubliminals),
        typeof(Session.MindSyncSettings), typeof(Session.SubliminalSettings), typeof(FinalSessionDescription)
    };

    public override Type BindToType(string assemblyName, string typeName)
    {
        Type type = sessionTypes.FirstOrDefault(t => t.FullName == typeName);
        if (type == null)
        {
            throw new SerializationException("not a session file type: " + typeName);
        }

        return type;
    }
}
