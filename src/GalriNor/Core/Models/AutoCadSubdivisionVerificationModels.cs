namespace GalriNor.Core.Models;
