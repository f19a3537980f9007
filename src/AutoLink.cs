using System;

/// <summary>
/// Auto connect internal gameobject with each other
/// NOTE: Can't be Serializable because I don't want to spend more time fixing not existing bugs 
/// caused by lack of support of type in copypasting in Unity editor
/// NOTE: If a value field was contained in >= 2 matches, and just 1 should have been matched, 
/// delete all fields and add them again in the correct order
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class AutoLink : Attribute
{
}
