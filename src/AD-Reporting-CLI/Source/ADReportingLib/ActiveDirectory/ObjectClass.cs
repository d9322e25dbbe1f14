/*
 * Flags naming the object kinds a query covers; combine them with OR.
 */
using System;

namespace ADReportingLib.ActiveDirectory
{
    [Flags]
    public enum ObjectClass
    {
        None = 0,
        Users = 1,
        Computers = 2,
        Groups = 4
    }
}
