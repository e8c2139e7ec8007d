namespace DaldeTix.Core.Word;
