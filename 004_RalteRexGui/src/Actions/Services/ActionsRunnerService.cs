/*
 * Keeps the ordered list of camera action items and drives their lifecycle. Initalize builds one
 * item per configured entry through the injected factory and initializes each one; Start then
 * awaits each item in turn. GetConfig rebuilds the config from the current items.
 * GetOrCreateForCamera looks an item up by camera id and creates, binds and starts a new one when
 * none exists.
 */
namespace RalteRex.Gui.Actions.Services;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RalteRex.Common.Actions;
using RalteRex.Common.Configuration;
using RalteRex.Gui.Actions.Model;
using NLog;

public class ActionsRunnerService
{
    private static readonly ILogger _logger = LogManager.GetLogger("ActionsRunnerService");
    private readonly CameraActionItemModel.Factory _actionItemFactory;
    /// <summary>
    /// Every item is added here and never removed by this class, so list order is creation order
    /// and also the order in which GetConfig saves them.
    /// </summary>
    private List<CameraActionItemModel> _actionItems = [];

    public ActionsRunnerService(CameraActionItemModel.Factory actionItemFactory)
    {
        this._actionItemFactory = actionItemFactory;
    }

    public IReadOnlyList<CameraActionItemModel> ActionItems => this._actionItems;

    /// <summary>
    /// The list is not cleared first, so a second call appends another full set of items.
    /// </summary>
    public void Initalize(ActionsConfig actionsConfig)
    {
        _logger.Info("Initializing actions...");
        foreach (var actionItemConfig in actionsConfig.Actions)
        {
            var actionItem = this._actionItemFactory(actionItemConfig);
            this._actionItems.Add(actionItem);
            actionItem.Initalize();
        }

        _logger.Info("Initializing actions [done]");
    }

    /// <summary>
    /// Items start one after another, never in parallel. If one Start throws, the items after it
    /// are not started.
    /// </summary>
    public async Task Start()
    {
        foreach (var actionItemService in this._actionItems)
        {
            await actionItemService.Start();
        }
    }

    public ActionsConfig GetConfig()
    {
        return new ActionsConfig
               {
                   Actions = this.ActionItems.Select(a => a.GetConfig()).ToConfigList()
               };
    }

    /// <summary>
    /// The new item gets an empty ActionItemConfig and is neither initialized nor started here.
    /// GetOrCreateForCamera does the starting.
    /// </summary>
    internal CameraActionItemModel AddAction()
    {
        var model = this._actionItemFactory(new ActionItemConfig());
        this._actionItems.Add(model);
        return model;
    }

    /// Returns the single action item for the camera, reusing an existing item when the camera already has one
    /// and creating and starting a new one otherwise. Throws if more than one item is found.
    public async Task<CameraActionItemModel> GetOrCreateForCamera(System.Guid cameraId)
    {
        var items = this._actionItems.Where(a => a.CameraId == cameraId).ToList();
        switch (items.Count)
        {
            case 0:
            {
                var newModel = this.AddAction();
                await newModel.SetCamera(cameraId);
                await newModel.Start();
                return newModel;
            }
            case 1:
            {
                // SetCamera is called again with the same id it already matched on; the item is
                // not restarted.
                var existing = items.First();
                await existing.SetCamera(cameraId);
                return existing;
            }
            default:
                throw new System.NotSupportedException(
                    "Multiple action items already exist for this camera. This is not supported.");
        }
    }
}
