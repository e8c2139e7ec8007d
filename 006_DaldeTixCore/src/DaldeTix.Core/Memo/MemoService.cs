namespace DaldeTix.Core.Services;
