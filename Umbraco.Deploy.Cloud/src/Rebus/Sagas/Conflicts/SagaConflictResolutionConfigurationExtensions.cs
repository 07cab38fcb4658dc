/*
 * Adds a saga-storage configuration extension that checks the attempt count is non-negative, with
 * zero accepted. It then decorates the Rebus Options service so MaxConflictResolutionAttempts
 * takes that value whenever the options are resolved.
 */
using Rebus.Bus;
using Rebus.Config;
using Rebus.Injection;
using Rebus.Sagas;
using System;

namespace Rebus.Sagas.Conflicts
{
	static class SagaConflictResolutionConfigurationExtensions
	{
		public static void SetMaxConflictResolutionAttempts(this StandardConfigurer<ISagaStorage> configurer, int value)
		{
			if (configurer == null)
			{
				throw new ArgumentNullException("configurer");
			}

			if (value < 0)
			{
				throw new ArgumentOutOfRangeException("value", value, "Please specify a value greater than or equal to 0");
			}

			configurer
				.OtherService<Options>()
				.Decorate(c =>
				{
					var options = c.Get<Options>();
					options.MaxConflictResolutionAttempts = value;
					return options;
				});
		}
	}
}
