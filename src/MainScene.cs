/*
 * An empty MarkLight View subclass with no members of its own.
 */
using MarkLight;

public class MainScene : View 
{
}
