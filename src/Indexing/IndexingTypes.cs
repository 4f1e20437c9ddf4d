namespace EvraNix.Ide.Indexing;
