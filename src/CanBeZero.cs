/*
 * Attribute for fields whose numeric value may be zero.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class CanBeZero : Attribute
{
}
