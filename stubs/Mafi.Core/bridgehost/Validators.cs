// Stand-in for the host game's entity validators (namespace Mafi.Core.Entities.Validators) and their error texts (namespace Mafi.Localization).
using Mafi.Localization;

namespace Mafi.Core.Entities.Validators
{
    public enum EntityValidatorPriority { Highest, High, Default, Low, Lowest }

    /// <summary>Asked before an entity is added; any error result stops the addition.</summary>
    public partial interface IEntityAdditionValidator<TRequest>
    {
        EntityValidatorPriority Priority { get; }
        EntityValidationResult CanAdd(TRequest addRequest);
    }

    public readonly partial struct EntityValidationResult
    {
        public readonly bool IsSuccess;
        public readonly LocStr ErrorMessage;
        private EntityValidationResult(bool isSuccess, LocStr errorMessage) { IsSuccess = isSuccess; ErrorMessage = errorMessage; }

        public static readonly EntityValidationResult Success = new EntityValidationResult(true, LocStr.Empty);
        public bool IsError => !IsSuccess;
        public static EntityValidationResult CreateError(LocStr errorMessage) => new EntityValidationResult(false, errorMessage);
    }
}

namespace Mafi.Localization
{
    public static partial class LocStrExtensions
    {
        /// <summary>Wraps an already translated text as a LocStr keyed by itself.</summary>
        public static LocStr AsLoc(this string text) => LocalizationManager.CreateAlreadyLocalizedStr(text, text);
    }
}
