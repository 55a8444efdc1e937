/// <summary>
/// Both logging helpers write an ordinary Unity log message whose second line is a CPAPI marker
/// carrying a Filter or Watch command and a name; Clear does nothing.
/// </summary>
public static class ConsoleProDebug
{
	public static void Clear()
	{
	}

	public static void LogToFilter(string inLog, string inFilterName)
	{
		UnityEngine.Debug.Log(inLog + "\n" +
							  "CPAPI:{" +
							  "\"cmd\":\"Filter\" " +
							  "\"name\":\"" + inFilterName + "\"" +
							  "}");
	}

	public static void Watch(string inName, string inValue)
	{
		UnityEngine.Debug.Log(inName + " : " + inValue + "\n" +
							  "CPAPI:{" +
							  "\"cmd\":\"Watch\" " +
							  "\"name\":\"" + inName + "\"" +
							  "}");
	}
}
