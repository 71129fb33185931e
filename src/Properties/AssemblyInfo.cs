using System.Runtime.CompilerServices;

//	The tests reach the internal command classes
[assembly: InternalsVisibleTo("RenroRel.Tests")]
