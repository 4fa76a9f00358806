/*
 * Keeps an ordered list of serial controllers: CreateController builds one and appends it,
 * InsertController places an existing one at an index, RemoveController drops one, and
 * GetControllers returns a copy.
 */
using System.Collections.Generic;

namespace CalveVan {

	public class SerialCoordinator {
	
		private readonly List<SerialController> _controllers = new List<SerialController> ();

		public SerialController CreateController(SerialControllerConfiguration configuration) {
			Utils.Log ("Creating Controller with name " + configuration.Name);
			SerialController result = new SerialController( configuration );
			_controllers.Add( result );
			return result;
		}

		public void InsertController(int index, SerialController controller){
			Utils.Log ("Inserting Controller with name " + controller.Name);
			// index must be from 0 to the current count, or List.Insert throws
			// ArgumentOutOfRangeException.
			_controllers.Insert ( index, controller);
		}

		public void RemoveController(SerialController controller) {
			Utils.AssertThat (_controllers.Contains (controller), "Cannot remove non-present controller");
			Utils.Log ("Removing Controller: " + controller.Name);

			_controllers.Remove (controller);
		}

		/// <summary>
		/// A copy, so callers can iterate it while controllers are added or removed.
		/// </summary>
		public List<SerialController> GetControllers() {
			List<SerialController> controllerList = new List<SerialController> ();
			controllerList.AddRange (_controllers);
			return controllerList;
		}

	}

}
