/*
 * Copies a session's name, description and icon into a smaller serializable record, sharing the
 * icon byte array rather than cloning it.
 */
using System;

[Serializable]
public class FinalSessionDescription
{
    public string Name;
    public string Description;
    public bool ContainsIconPng;
    public byte[] IconData;

    public FinalSessionDescription(Session session)
    {
        Name = session.Name;
        Description = session.Description;
        ContainsIconPng = session.ContainsIconPng;
        IconData = session.IconData;
    }
}
