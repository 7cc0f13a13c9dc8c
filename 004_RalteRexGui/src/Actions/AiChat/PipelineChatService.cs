/*
 * Drives a tool-calling chat with OpenAI that lets the model inspect and reconfigure one camera's
 * trigger/action pipeline. SendAsync appends the user's message to a caller-owned conversation and
 * calls the model. It runs each requested tool through ExecuteTool or GetCameraSnapshot, feeds
 * every result back, and repeats until the model answers in plain text or the iteration cap is
 * reached. Configuration tools change the camera's CameraActionItemModel in place. Most of them
 * answer with the full state JSON from DescribeState, so the model always works from fresh
 * indices. BuildTools declares the JSON schemas that the tool names in ExecuteTool must match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Actions;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Services;
using RalteRex.CommonPlugins.Actions.ExecuteCommand;
using RalteRex.CommonPlugins.Actions.PlaySound;
using RalteRex.CommonPlugins.Actions.RecordVideo;
using RalteRex.CommonPlugins.Triggers.ObjectDetected;
using RalteRex.Gui.Actions.Model;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.LiveCamera;
using NLog;
using OpenAI.Chat;

namespace RalteRex.Gui.Actions.AiChat
{
  public class PipelineChatService
  {
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Model name handed to a new ChatClient on every SendAsync call.
    /// </summary>
    private const string ModelId = "gpt-5.5";
    /// <summary>
    /// Caps model round trips per user turn. Each iteration is one request, so a turn that keeps
    /// asking for tools gets at most 8 responses before the fallback reply.
    /// </summary>
    private const int MaxToolIterations = 8;
    /// <summary>
    /// Zone label the model may send to mean no zone restriction; it is stored on the trigger as an
    /// empty string, never as this text.
    /// </summary>
    private const string WholeVideoZone = "Whole video";

    /// <summary>
    /// Injected collaborators, held for the service's lifetime; the detection model provider and
    /// audio service also supply the lists used to check model ids and sound names.
    /// </summary>
    private readonly ConfigService _configService;
    private readonly DetectionModelProvider _detectionModelProvider;
    private readonly IAudioAlertService _audioAlertService;
    private readonly ActionsRunnerService _actionsRunnerService;

    public PipelineChatService(ConfigService configService,
      DetectionModelProvider detectionModelProvider,
      IAudioAlertService audioAlertService,
      ActionsRunnerService actionsRunnerService)
    {
      _configService = configService;
      _detectionModelProvider = detectionModelProvider;
      _audioAlertService = audioAlertService;
      _actionsRunnerService = actionsRunnerService;
    }

    /// <summary>
    /// Each tool call resolves the camera's action item afresh through the runner service, so every
    /// step in one turn sees the latest trigger and action lists.
    /// </summary>
    private Task<CameraActionItemModel> GetActionItem(LiveCameraModel camera) => _actionsRunnerService.GetOrCreateForCamera(camera.CameraId);

    /// <summary>
    /// Runs one user turn against the camera's pipeline and returns the assistant's final text reply.
    /// <paramref name="conversation"/> is mutated in place with every message exchanged so far
    /// (callers should pass the same list back in on the next turn to preserve context).
    /// </summary>
    public async Task<string> SendAsync(LiveCameraModel camera, List<ChatMessage> conversation, string userMessage, Action<string> onStatus = null)
    {
      // The key is read on every turn, so a key changed in Settings takes effect on the next
      // message without rebuilding the service.
      var apiKey = _configService.Config.OpenAiApiKey;

      if (string.IsNullOrWhiteSpace(apiKey))
      {
        throw new InvalidOperationException("Set an OpenAI API key in Settings before using AI Configure.");
      }

      // A new client per turn; the conversation list, not the client, carries all context between
      // turns.
      var client = new ChatClient(ModelId, apiKey);

      // The system prompt is added only when the list is empty, which marks the first turn; later
      // turns reuse the one already at the head of the list.
      if (conversation.Count == 0)
      {
        conversation.Add(new SystemChatMessage(BuildSystemPrompt()));
      }

      // The user message is appended before any request is sent, so it stays in the conversation
      // even if the request below throws.
      conversation.Add(new UserChatMessage(userMessage));

      // Tool definitions are rebuilt and attached on every turn, so the schemas always reflect the
      // current model types.
      var options = new ChatCompletionOptions();
      foreach (var tool in BuildTools())
      {
        options.Tools.Add(tool);
      }

      // Each pass sends the whole conversation, including all earlier tool results, so the model
      // can chain calls such as add_action followed by configure_play_sound_action.
      for (var iteration = 0; iteration < MaxToolIterations; iteration++)
      {
        onStatus?.Invoke("Querying OpenAI...");

        OpenAI.Chat.ChatCompletion completion;

        // Any client failure is logged and rethrown as InvalidOperationException carrying the
        // original as inner exception; tool messages added earlier in this turn remain in the
        // list.
        try
        {
          completion = await client.CompleteChatAsync(conversation, options);
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "Pipeline chat request failed");
          throw new InvalidOperationException($"OpenAI request failed: {ex.Message}", ex);
        }

        // The assistant message, including its tool calls, must be in the conversation before the
        // matching tool results, since each ToolChatMessage refers to a call id from it.
        conversation.Add(new AssistantChatMessage(completion));

        // A reply counts as final when the finish reason is not ToolCalls or the call list is
        // empty; either case ends the turn.
        if (completion.FinishReason != ChatFinishReason.ToolCalls || completion.ToolCalls.Count == 0)
        {
          // Only the first content part's text is returned; an empty content list yields the
          // placeholder text.
          return completion.Content.FirstOrDefault()?.Text ?? "(no response)";
        }

        // Every call in one response gets its own tool result, in the order the model listed them,
        // before the next request.
        foreach (var call in completion.ToolCalls)
        {
          onStatus?.Invoke($"Running {call.FunctionName}...");

          // The snapshot is handled here rather than in ExecuteTool because it produces an image
          // as well as text, and the image has to go into the conversation as its own message.
          if (call.FunctionName == "get_camera_snapshot")
          {
            var (text, imageData) = await GetCameraSnapshot(camera);
            // The text result answers the call id; when capture fails it is an error JSON and no
            // image follows.
            conversation.Add(new ToolChatMessage(call.Id, text));

            if (imageData != null)
            {
              // The image goes in a separate user message right after the tool result, so the
              // model sees the PNG on the next request alongside the detection data.
              conversation.Add(new UserChatMessage(
                ChatMessageContentPart.CreateTextPart("Current camera snapshot:"),
                ChatMessageContentPart.CreateImagePart(imageData, "image/png")));
            }

            continue;
          }

          // Arguments are parsed outside ExecuteTool's try block, so malformed argument JSON
          // throws out of SendAsync instead of becoming an error result.
          var arguments = ParseArguments(call.FunctionArguments);
          // Success and error results both go back as plain tool content; the model learns of a
          // failure from the "error" field in the JSON.
          var (content, _) = await ExecuteTool(camera, call.FunctionName, arguments);
          conversation.Add(new ToolChatMessage(call.Id, content));
        }
      }

      // Reached only when all MaxToolIterations responses asked for tools, e.g. eight
      // add/configure steps in a row.
      return "That request needed more steps than I'm allowed to take at once — try asking for a smaller change.";
    }

    /// <summary>
    /// Converts the model's argument JSON into a name-to-element map. The root must be a JSON
    /// object, and a repeated property name makes ToDictionary throw.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonElement> ParseArguments(BinaryData functionArguments)
    {
      // The document is disposed at the end of the method, so each value is cloned below to keep
      // it readable afterwards.
      using var doc = JsonDocument.Parse(functionArguments);

      return doc.RootElement.EnumerateObject()
        .ToDictionary(p => p.Name, p => p.Value.Clone());
    }

    /// <summary>
    /// The prompt sets the rules the model must follow. It may act only through the tools, must
    /// re-check indices after any add or remove, and must confirm shell commands before configuring
    /// them. It also sets which diagnostic tool to call first and how far to infer a location from
    /// the camera name.
    /// </summary>
    private static string BuildSystemPrompt()
    {
      return "You configure the object-detection pipeline for one camera in RalteRex, an NVR app, and help " +
             "diagnose playback problems for it (stale/frozen video, choppy playback, reconnect loops). " +
             "You act ONLY through the provided tools — never claim to have made a change unless the " +
             "matching tool call succeeded, and never guess at a diagnosis without first calling " +
             "get_camera_diagnostics, get_gstreamer_pipeline_graph and/or get_camera_logs. " +
             "Every configuration tool result includes the full current pipeline state as JSON; use it " +
             "instead of asking the user to repeat themselves. Indices for triggers/actions are positions " +
             "in their current list and can shift after an add/remove — always re-check the state " +
             "returned by your last tool call before using an index again. The execute-command action " +
             "runs an arbitrary shell command on the user's machine on trigger enter/exit — since this " +
             "can be destructive, briefly confirm the exact command with the user in your text response " +
             "before calling configure_execute_command_action, rather than guessing one from a vague " +
             "request. When diagnosing playback issues: start with get_camera_diagnostics (connection " +
             "state, fps, resolution) since it's cheap and often enough on its own; reach for " +
             "get_camera_logs when you need to see what happened recently (reconnects, errors); reach " +
             "for get_gstreamer_pipeline_graph only when you need to see the actual element chain (e.g. " +
             "to check whether a decoder/queue is missing or misconfigured), since it is large and " +
             "expensive to read. " +
             "If asked what the camera can currently see, or to describe the scene: use " +
             "get_camera_snapshot to actually look at a live frame rather than only reciting " +
             "get_camera_diagnostics's detected-object labels — the labels only cover what an " +
             "object-detection trigger happens to be configured and running for, and may be empty or " +
             "absent even when there's plenty to describe visually. " +
             "If asked where the camera is located: there is no location field, so infer it only from " +
             "the camera's name/title (get_pipeline_state's \"camera\" field) — cameras are often named " +
             "after their location (e.g. 'Front Porch', 'Warehouse Dock 3', '123 Main St'). If the " +
             "title gives you a plausible place name or address, give a short one-line description of " +
             "what you inferred plus a Google Maps link written as Markdown " +
             "[Open in Google Maps](https://www.google.com/maps/search/?api=1&query=<the place text, URL-encoded>). " +
             "If the title gives no usable location clue, say so plainly instead of guessing. " +
             "You may use Markdown formatting in replies — **bold**, *italic*, `code`, " +
             "\"- \" bullet lines, and [link text](url) links — it is rendered, not shown as raw syntax. " +
             "Keep replies short and concrete about what changed or what you found.";
    }

    /// <summary>
    /// Executes one tool call. Returns (serialized result string, isError).
    /// Configuration tools mutate the camera's <see cref="CameraActionItemModel"/> directly.
    /// </summary>
    private async Task<(string Content, bool IsError)> ExecuteTool(LiveCameraModel camera, string name, IReadOnlyDictionary<string, JsonElement> input)
    {
      // Every exception from a tool is logged as a warning and turned into an error JSON, so a
      // failing tool never ends the turn.
      try
      {
        // Names here must match the function names declared in BuildTools; a name the model
        // invents falls to the default branch.
        switch (name)
        {
          case "get_pipeline_state":
            return (await DescribeState(camera), false);

          case "set_pipeline_enabled":
          {
            var target = await GetActionItem(camera);
            // A missing or non-boolean "enabled" keeps the current value, but UpdateIsEnabled is
            // still called with it.
            await target.UpdateIsEnabled(ReadBool(input, "enabled") ?? target.IsEnabled);
            return (await DescribeState(camera), false);
          }

          case "set_trigger_evaluation":
          {
            var target = await GetActionItem(camera);
            var mode = ReadString(input, "mode");
            // Only "any", in any letter case, selects Any; "all", a missing mode or any other text
            // selects All.
            target.TriggerEvaluation = string.Equals(mode, "any", StringComparison.OrdinalIgnoreCase)
              ? TriggerEvaluation.Any
              : TriggerEvaluation.All;
            return (await DescribeState(camera), false);
          }

          case "add_trigger":
            // A missing or non-string type becomes an empty string, which AddTrigger rejects with
            // its unknown-type message.
            return (await AddTrigger(camera, ReadString(input, "type") ?? string.Empty), false);

          case "remove_trigger":
            return await RemoveTrigger(camera, ReadInt(input, "index"));

          case "configure_object_detected_trigger":
            return await ConfigureObjectDetectedTrigger(camera, input);

          case "add_action":
            return await AddAction(camera, ReadString(input, "type") ?? string.Empty);

          case "remove_action":
            return await RemoveAction(camera, ReadInt(input, "index"));

          case "configure_record_video_action":
            return await ConfigureRecordVideoAction(camera, input);

          case "configure_play_sound_action":
            return await ConfigurePlaySoundAction(camera, input);

          case "configure_execute_command_action":
            return await ConfigureExecuteCommandAction(camera, input);

          case "get_camera_diagnostics":
            return GetCameraDiagnostics(camera);

          case "get_gstreamer_pipeline_graph":
            return GetPipelineGraph(camera);

          case "get_camera_logs":
            // Missing or non-integer max_lines defaults to 60; the value is then clamped in
            // GetCameraLogs.
            return GetCameraLogs(camera, ReadInt(input, "max_lines") ?? 60);

          default:
            // Built by hand with the name interpolated, unlike the serialized errors elsewhere in
            // this class.
            return ($"{{\"error\":\"Unknown tool '{name}'.\"}}", true);
        }
      }
      catch (Exception ex)
      {
        _logger.Warn(ex, "Pipeline chat tool '{0}' failed", name);
        // Only the exception message reaches the model; the full exception is in the log.
        return (JsonSerializer.Serialize(new { error = ex.Message }), true);
      }
    }

    /// <summary>
    /// Only the two listed keys are passed to the action item. Any other key returns an error JSON
    /// as a plain string, with the state left untouched.
    /// </summary>
    private async Task<string> AddTrigger(LiveCameraModel camera, string key)
    {
      if (key != "object-detected" && key != "motion-detected")
      {
        return JsonSerializer.Serialize(new { error = $"Unknown trigger type '{key}'. Use 'object-detected' or 'motion-detected'." });
      }

      var target = await GetActionItem(camera);
      await target.AddTrigger(key);

      return await DescribeState(camera);
    }

    /// <summary>
    /// Removes by position in the current Triggers sequence; afterwards every later trigger shifts
    /// down one index, which the returned state shows.
    /// </summary>
    private async Task<(string Content, bool IsError)> RemoveTrigger(LiveCameraModel camera, int? index)
    {
      var target = await GetActionItem(camera);
      // A missing index, a negative one or one past the end all yield null here, so each gets the
      // same error. With three triggers, index 3 returns "No trigger at index 3.".
      var trigger = index.HasValue ? target.Triggers.ElementAtOrDefault(index.Value) : null;

      if (trigger == null)
      {
        return (JsonSerializer.Serialize(new { error = $"No trigger at index {index}." }), true);
      }

      await target.RemoveTrigger(trigger);

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Same key check as AddTrigger, but the rejection is returned with the error flag set.
    /// </summary>
    private async Task<(string Content, bool IsError)> AddAction(LiveCameraModel camera, string key)
    {
      if (key != "record-video" && key != "play-sound" && key != "execute-command")
      {
        return (JsonSerializer.Serialize(new { error = $"Unknown action type '{key}'. Use 'record-video', 'play-sound' or 'execute-command'." }), true);
      }

      var target = await GetActionItem(camera);
      target.AddAction(key);

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Mirrors RemoveTrigger for the Actions list; later actions shift down one index after
    /// removal.
    /// </summary>
    private async Task<(string Content, bool IsError)> RemoveAction(LiveCameraModel camera, int? index)
    {
      var target = await GetActionItem(camera);
      var action = index.HasValue ? target.Actions.ElementAtOrDefault(index.Value) : null;

      if (action == null)
      {
        return (JsonSerializer.Serialize(new { error = $"No action at index {index}." }), true);
      }

      target.RemoveAction(action);

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Applies changes in a set order: model first, then zone, then the generic fields. A model
    /// change already made stays in place when the zone check that follows fails.
    /// </summary>
    private async Task<(string Content, bool IsError)> ConfigureObjectDetectedTrigger(LiveCameraModel camera, IReadOnlyDictionary<string, JsonElement> input)
    {
      var target = await GetActionItem(camera);
      var index = ReadInt(input, "index");

      // The index must both exist and point at an object-detected trigger; a motion-detected
      // trigger at that index gets the same error.
      if (index == null || target.Triggers.ElementAtOrDefault(index.Value) is not ObjectDetectedTriggerModel model)
      {
        return (JsonSerializer.Serialize(new { error = $"No object-detected trigger at index {index}." }), true);
      }

      // A missing key leaves the model unchanged, while an empty string is an explicit request to
      // clear it.
      var modelId = ReadStringOrNull(input, "model_id");

      if (modelId != null)
      {
        if (modelId.Length == 0)
        {
          // Passing null unloads the trigger's detection model, which the tool schema describes as
          // "no model".
          await model.LoadDetectionModel(null, CancellationToken.None);
        }
        else
        {
          // Ids must match exactly, case included; the valid values are the ones listed as
          // available_detection_models in the state JSON.
          var match = _detectionModelProvider.AvailableDetectionModels.FirstOrDefault(m => m.Id == modelId);

          if (match == null)
          {
            return (JsonSerializer.Serialize(new { error = $"Unknown model_id '{modelId}'. Use one of available_detection_models." }), true);
          }

          await model.LoadDetectionModel(match, CancellationToken.None);
        }
      }

      var zone = ReadStringOrNull(input, "zone");

      if (zone != null)
      {
        // Both the empty string and the "Whole video" label clear the zone.
        if (zone.Length == 0 || zone == WholeVideoZone)
        {
          model.SelectedZone = string.Empty;
        }
        else if (target.Zones.Contains(zone))
        {
          // Only names in the action item's Zones list are accepted, matching available_zones in
          // the state JSON.
          model.SelectedZone = zone;
        }
        else
        {
          return (JsonSerializer.Serialize(new { error = $"Unknown zone '{zone}'. Use one of available_zones, or '{WholeVideoZone}'." }), true);
        }
      }

      // The remaining fields are copied from the input by the mapper. That follows the special
      // handling above, so those handled values are set before the generic pass.
      ChatToolFieldMapper.ApplyFields(model, input);
      // Raised once after all fields are set, rather than once per field.
      model.NotifyModelChanged();

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Apart from the index lookup and type check, all changes come from the mapper's generic
    /// fields.
    /// </summary>
    private async Task<(string Content, bool IsError)> ConfigureRecordVideoAction(LiveCameraModel camera, IReadOnlyDictionary<string, JsonElement> input)
    {
      var target = await GetActionItem(camera);
      var index = ReadInt(input, "index");

      if (index == null || target.Actions.ElementAtOrDefault(index.Value) is not RecordVideoActionModel model)
      {
        return (JsonSerializer.Serialize(new { error = $"No record-video action at index {index}." }), true);
      }

      ChatToolFieldMapper.ApplyFields(model, input);
      model.NotifyModelChanged();

      return (await DescribeState(camera), false);
    }

    private async Task<(string Content, bool IsError)> ConfigurePlaySoundAction(LiveCameraModel camera, IReadOnlyDictionary<string, JsonElement> input)
    {
      var target = await GetActionItem(camera);
      var index = ReadInt(input, "index");

      if (index == null || target.Actions.ElementAtOrDefault(index.Value) is not PlaySoundActionModel model)
      {
        return (JsonSerializer.Serialize(new { error = $"No play-sound action at index {index}." }), true);
      }

      // A sound name must match an entry in the audio service's Sounds list exactly. A missing key
      // leaves the current sound as it is, and an unknown name returns an error before the mapper
      // runs.
      var sound = ReadStringOrNull(input, "sound");

      if (sound != null)
      {
        if (!_audioAlertService.Sounds.Contains(sound))
        {
          return (JsonSerializer.Serialize(new { error = $"Unknown sound '{sound}'. Use one of available_sounds." }), true);
        }

        model.SelectedSound = sound;
      }

      ChatToolFieldMapper.ApplyFields(model, input);
      model.NotifyModelChanged();

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Same shape as the record-video handler; the prompt and tool description require the command
    /// to be confirmed with the user before this tool is called.
    /// </summary>
    private async Task<(string Content, bool IsError)> ConfigureExecuteCommandAction(LiveCameraModel camera, IReadOnlyDictionary<string, JsonElement> input)
    {
      var target = await GetActionItem(camera);
      var index = ReadInt(input, "index");

      if (index == null || target.Actions.ElementAtOrDefault(index.Value) is not ExecuteCommandActionModel model)
      {
        return (JsonSerializer.Serialize(new { error = $"No execute-command action at index {index}." }), true);
      }

      ChatToolFieldMapper.ApplyFields(model, input);
      model.NotifyModelChanged();

      return (await DescribeState(camera), false);
    }

    /// <summary>
    /// Captures one frame to a temp file and returns it (as PNG bytes) alongside the
    /// object-detection layers, so the assistant can visually describe the scene and
    /// correlate it against object-detection labels/boxes.
    /// </summary>
    private static async Task<(string Content, BinaryData ImageData)> GetCameraSnapshot(LiveCameraModel camera)
    {
      // A GUID in the file name keeps concurrent snapshots from colliding in the shared temp
      // folder.
      var tempFile = Path.Combine(Path.GetTempPath(), $"ralterex-snapshot-{Guid.NewGuid():N}.png");

      try
      {
        var captured = await PhotoCapture.TakePhotoAsync(camera, tempFile);

        // A failed capture returns a null image, which tells SendAsync to skip the image message.
        if (!captured)
        {
          return (JsonSerializer.Serialize(new { error = "No frame was available to capture (camera may not be connected)." }), null);
        }

        // The bytes are read before the finally block deletes the file.
        var bytes = await File.ReadAllBytesAsync(tempFile);

        // The detection layers are bundled with the image so the model can compare what it sees
        // with what detection reports.
        var payload = new JsonObject
        {
          ["camera"] = camera.CameraName,
          ["note"] = "Snapshot captured — the image itself follows this tool result. detection_layers below is what local object detection sees on this same camera right now; combine both when describing the scene, and call out anything visible in the image that detection missed or vice versa.",
          ["detection_layers"] = BuildDetectionLayersJson(camera)
        };

        return (payload.ToJsonString(), BinaryData.FromBytes(bytes));
      }
      finally
      {
        // Delete errors are swallowed so cleanup never hides the snapshot result or the original
        // exception.
        try
        {
          File.Delete(tempFile);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Gathers cheap live status in one JSON payload. Each statistic is stored as its ToString
    /// text, so the model gets readable values whatever the stat type.
    /// </summary>
    private static (string Content, bool IsError) GetCameraDiagnostics(LiveCameraModel camera)
    {
      var stats = new JsonObject();

      foreach (var (key, stat) in camera.StatisticsProvider.Statistics.StatsDictionary)
      {
        stats[key] = stat.ToString();
      }

      var payload = new JsonObject
      {
        ["camera"] = camera.CameraName,
        ["state"] = camera.State.ToString(),
        ["is_signal_lost"] = camera.IsSignalLost,
        ["stats"] = stats,
        ["detection_layers"] = BuildDetectionLayersJson(camera)
      };

      return (payload.ToJsonString(), false);
    }

    /// <summary>
    /// Per-layer object-detection diagnostics: for each configured <see cref="IDetectionLayer"/>,
    /// what it currently sees (labels/confidence/boxes/track ids) and how old its last
    /// processed frame is.
    /// </summary>
    private static JsonArray BuildDetectionLayersJson(LiveCameraModel camera)
    {
      var layers = new JsonArray();

      foreach (var layer in camera.DetectionLayers)
      {
        var result = layer.CurrentDetections;
        var predictions = new JsonArray();

        if (result != null)
        {
          foreach (var prediction in result.Predictions)
          {
            predictions.Add(new JsonObject
            {
              ["label"] = prediction.Label,
              ["confidence"] = prediction.Confidence,
              ["x"] = prediction.Rect.X,
              ["y"] = prediction.Rect.Y,
              ["width"] = prediction.Rect.Width,
              ["height"] = prediction.Rect.Height,
              ["track_id"] = prediction.TrackId
            });
          }
        }

        // The age is null when no detections or no frame timestamp exist; a timestamp taken 2.5
        // seconds ago gives 2500.
        double? lastFrameAgeMs = result?.FrameTimestamp != null ? (DateTime.Now - result.FrameTimestamp.Value).TotalMilliseconds : null;

        layers.Add(new JsonObject
        {
          ["layer"] = layer.Name,
          ["model"] = layer.DetectionModel?.Id,
          ["engine"] = layer.EngineName,
          ["state"] = layer.ObjectDetectionState.ToString(),
          ["last_frame_age_ms"] = lastFrameAgeMs,
          ["currently_visible_objects"] = predictions
        });
      }

      return layers;
    }

    /// <summary>
    /// Upper bound on DOT text sent to the model, since the graph can be very large.
    /// </summary>
    private const int MaxGraphChars = 12000;

    private static (string Content, bool IsError) GetPipelineGraph(LiveCameraModel camera)
    {
      var dot = camera.GetPipelineDotData();

      if (string.IsNullOrEmpty(dot))
      {
        return (JsonSerializer.Serialize(new { error = "No pipeline graph is available (camera may not be connected)." }), true);
      }

      // A 15000-character graph sends its first 12000 characters with truncated set to true; a
      // graph of 12000 or fewer is sent whole.
      var truncated = dot.Length > MaxGraphChars;

      var payload = new JsonObject
      {
        ["camera"] = camera.CameraName,
        ["truncated"] = truncated,
        ["dot_graph"] = truncated ? dot.Substring(0, MaxGraphChars) : dot
      };

      return (payload.ToJsonString(), false);
    }

    private static (string Content, bool IsError) GetCameraLogs(LiveCameraModel camera, int maxLines)
    {
      // Keeps the line count between 1 and 300: 0 becomes 1, 500 becomes 300, and 60 stays 60.
      var take = Math.Clamp(maxLines, 1, 300);

      // TakeLast keeps the newest entries in their original order; each line shows time to the
      // millisecond, level and message.
      var lines = camera.LogEntries
        .TakeLast(take)
        .Select(e => $"{e.TimeStamp:HH:mm:ss.fff} [{e.Level}] {e.FormattedMessage}")
        .ToArray();

      var payload = new JsonObject
      {
        ["camera"] = camera.CameraName,
        ["lines"] = new JsonArray(lines.Select(l => (JsonNode)l).ToArray())
      };

      return (payload.ToJsonString(), false);
    }

    /// <summary>
    /// Produces the state JSON most configuration tools return. The model reads indices and valid
    /// option lists from it.
    /// </summary>
    private async Task<string> DescribeState(LiveCameraModel camera)
    {
      var target = await GetActionItem(camera);
      // Both lists are copied first, so the indices written out match the positions the remove and
      // configure tools look up.
      var triggers = target.Triggers.ToList();
      var triggerEntries = new JsonArray();

      for (var i = 0; i < triggers.Count; i++)
      {
        triggerEntries.Add(DescribeTrigger(i, triggers[i]));
      }

      var actions = target.Actions.ToList();
      var actionEntries = new JsonArray();

      for (var i = 0; i < actions.Count; i++)
      {
        actionEntries.Add(DescribeAction(i, actions[i]));
      }

      var payload = new JsonObject
      {
        ["camera"] = camera.CameraName,
        ["trigger_evaluation"] = target.TriggerEvaluation == TriggerEvaluation.Any ? "any" : "all",
        ["triggers"] = triggerEntries,
        ["actions"] = actionEntries,
        ["available_zones"] = new JsonArray(target.Zones.Select(z => (JsonNode)z).ToArray()),
        ["available_detection_models"] = new JsonArray(_detectionModelProvider.AvailableDetectionModels
          .Select(m => (JsonNode)m.Id).ToArray()),
        ["available_sounds"] = new JsonArray(_audioAlertService.Sounds.Select(s => (JsonNode)s).ToArray())
      };

      return payload.ToJsonString();
    }

    private JsonNode DescribeTrigger(int index, TriggerBaseModel trigger)
    {
      // Every trigger that is not object-detected is described as motion-detected, with no
      // editable fields.
      if (trigger is ObjectDetectedTriggerModel od)
      {
        // Lists labels of the trigger's current model so the model can pick valid objects; an
        // unknown or empty model id gives an empty list.
        var availableObjects = _detectionModelProvider.AvailableDetectionModels
          .FirstOrDefault(m => m.Id == od.ModelId)?.Labels ?? Array.Empty<string>();

        return new JsonObject
        {
          ["index"] = index,
          ["type"] = "object-detected",
          ["model_id"] = od.ModelId,
          ["minimum_confidence"] = od.MinimumConfidence,
          ["objects"] = new JsonArray(od.SelectedObjects.Select(o => (JsonNode)o).ToArray()),
          ["available_objects_for_selected_model"] = new JsonArray(availableObjects.Select(o => (JsonNode)o).ToArray()),
          ["zone"] = od.SelectedZone,
          ["minimum_activation_time_ms"] = od.MinimumActivationTime,
          ["detection_interval_ms"] = od.DetectionInterval,
          ["invert_output"] = od.InvertOutput,
          ["minimum_size_specified"] = od.MinimumSizeSpecified,
          ["minimum_size_width"] = od.MinimumSizeWidth,
          ["minimum_size_height"] = od.MinimumSizeHeight,
          ["maximum_size_specified"] = od.MaximumSizeSpecified,
          ["maximum_size_width"] = od.MaximumSizeWidth,
          ["maximum_size_height"] = od.MaximumSizeHeight,
          ["moving_objects_only"] = od.MovingObjectsOnly,
          ["movement_threshold"] = od.MovementThreshold
        };
      }

      return new JsonObject
      {
        ["index"] = index,
        ["type"] = "motion-detected",
        ["note"] = "Only add/remove is supported for motion-detected triggers via chat; tune grid settings in the UI."
      };
    }

    /// <summary>
    /// Only the fields shown to the model per action type are written; an unrecognised action type
    /// is still listed with its index so positions stay consistent.
    /// </summary>
    private static JsonNode DescribeAction(int index, ActionBaseModel action)
    {
      switch (action)
      {
        case RecordVideoActionModel rv:
          return new JsonObject
          {
            ["index"] = index,
            ["type"] = "record-video",
            ["preroll_seconds"] = rv.PrerollDuration.TotalSeconds
          };

        case PlaySoundActionModel ps:
          return new JsonObject
          {
            ["index"] = index,
            ["type"] = "play-sound",
            ["sound"] = ps.SelectedSound,
            ["loop"] = ps.Loop,
            ["volume"] = ps.Volume
          };

        case ExecuteCommandActionModel ec:
          return new JsonObject
          {
            ["index"] = index,
            ["type"] = "execute-command",
            ["enter_command"] = ec.EnterCommand,
            ["exit_command"] = ec.ExitCommand
          };

        default:
          return new JsonObject { ["index"] = index, ["type"] = "unknown" };
      }
    }

    /// <summary>
    /// Returns null for a missing key or a non-boolean value, letting callers keep the current
    /// setting.
    /// </summary>
    private static bool? ReadBool(IReadOnlyDictionary<string, JsonElement> input, string key)
    {
      if (!input.TryGetValue(key, out var value))
      {
        return null;
      }

      return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    }

    /// <summary>
    /// Returns null for a missing key, a non-number, or a number that does not fit Int32 such as
    /// 3000000000.
    /// </summary>
    private static int? ReadInt(IReadOnlyDictionary<string, JsonElement> input, string key)
    {
      if (!input.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.Number)
      {
        return null;
      }

      return value.TryGetInt32(out var result) ? result : null;
    }

    private static string ReadString(IReadOnlyDictionary<string, JsonElement> input, string key)
    {
      if (!input.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
      {
        return null;
      }

      return value.GetString();
    }

    /// <summary>Like <see cref="ReadString"/> but distinguishes a missing key (null) from an explicit empty string.</summary>
    private static string ReadStringOrNull(IReadOnlyDictionary<string, JsonElement> input, string key)
    {
      // Missing keys and non-string values both give null; a present string, even an empty one, is
      // returned as text, which callers treat as a request to clear.
      if (!input.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
      {
        return null;
      }

      return value.GetString() ?? string.Empty;
    }

    /// <summary>
    /// Builds a JSON object schema from the fields the mapper derives from the model type. Extra
    /// fields are written after those, so a mapper field with the same name, such as "index", is
    /// replaced.
    /// </summary>
    internal static BinaryData BuildFieldSchema(Type modelType, IEnumerable<string> required, params (string Name, JsonNode Schema)[] extraFields)
    {
      var properties = ChatToolFieldMapper.BuildFieldSchemas(modelType);

      foreach (var (fieldName, fieldSchema) in extraFields)
      {
        properties[fieldName] = fieldSchema;
      }

      var schema = new JsonObject
      {
        ["type"] = "object",
        ["properties"] = properties,
        ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray())
      };

      return BinaryData.FromString(schema.ToJsonString());
    }

    /// <summary>
    /// Every function name here must have a matching branch in ExecuteTool, or the snapshot special
    /// case in SendAsync, or calls to it end as unknown-tool errors.
    /// </summary>
    private static List<ChatTool> BuildTools()
    {
      // Serializes an anonymous object as a schema; an empty properties object declares a tool
      // without arguments.
      static BinaryData Schema(object shape) => BinaryData.FromObjectAsJson(shape);

      // Small schema node used for the extra fields passed to BuildFieldSchema.
      static JsonNode Field(string type, string description) =>
        new JsonObject { ["type"] = type, ["description"] = description };

      // The configure tools take their editable fields from the model types via BuildFieldSchema,
      // so new mapped properties appear here without changing this list.
      return new List<ChatTool>
      {
        ChatTool.CreateFunctionTool(
          "get_pipeline_state",
          "Read the camera's current trigger/action pipeline, including available zones, detection models and sounds. Call this first if you don't already know the current state.",
          Schema(new { type = "object", properties = new { }, required = Array.Empty<string>() })),

        ChatTool.CreateFunctionTool(
          "get_camera_snapshot",
          "Capture one still frame from this camera right now and see it directly, to describe the actual scene (not just detector labels) — use this when asked what a camera can currently see/shows, or to visually verify something diagnostics/logs can't answer. Expensive relative to the other tools (grabs a live frame and sends it as an image) — don't call it repeatedly in one turn.",
          Schema(new { type = "object", properties = new { }, required = Array.Empty<string>() })),

        ChatTool.CreateFunctionTool(
          "get_camera_diagnostics",
          "Get this camera's live connection state, signal-lost flag, current stats (fps, resolution, etc), and per detection-layer info: which objects are currently visible (label/confidence/box/track id) and how old the last processed frame is (last_frame_age_ms — a large value while state is healthy is the signature of stale/frozen video). Cheap — start here when diagnosing why video looks stale, frozen, or choppy, or when asked what the camera currently sees.",
          Schema(new { type = "object", properties = new { }, required = Array.Empty<string>() })),

        ChatTool.CreateFunctionTool(
          "get_camera_logs",
          "Get this camera's recent pipeline log lines (connection attempts, reconnects, GStreamer warnings/errors). Use when you need to see what happened recently, e.g. reconnect loops or errors around the time playback went stale.",
          Schema(new
          {
            type = "object",
            properties = new
            {
              max_lines = new
              {
                type = "integer",
                description = "How many of the most recent log lines to return, default 60, max 300"
              }
            },
            required = Array.Empty<string>()
          })),

        ChatTool.CreateFunctionTool(
          "get_gstreamer_pipeline_graph",
          "Get this camera's live GStreamer pipeline as a DOT graph (elements, caps, links). Large — only call this when you need to inspect the actual element chain, e.g. to check whether a decoder or queue is missing, misconfigured, or in an unexpected state.",
          Schema(new { type = "object", properties = new { }, required = Array.Empty<string>() })),

        ChatTool.CreateFunctionTool(
          "set_pipeline_enabled",
          "Enable or disable the whole trigger/action pipeline for this camera.",
          Schema(new
          {
            type = "object",
            properties = new { enabled = new { type = "boolean" } },
            required = new[] { "enabled" }
          })),

        ChatTool.CreateFunctionTool(
          "set_trigger_evaluation",
          "Set whether ALL triggers must be active at once (AND) or ANY one trigger being active is enough (OR) to fire the actions.",
          Schema(new
          {
            type = "object",
            properties = new { mode = new { type = "string", @enum = new[] { "all", "any" } } },
            required = new[] { "mode" }
          })),

        ChatTool.CreateFunctionTool(
          "add_trigger",
          "Add a new trigger to the pipeline with default settings, then configure it with configure_object_detected_trigger.",
          Schema(new
          {
            type = "object",
            properties = new
            {
              type = new { type = "string", @enum = new[] { "object-detected", "motion-detected" } }
            },
            required = new[] { "type" }
          })),

        ChatTool.CreateFunctionTool(
          "remove_trigger",
          "Remove a trigger by its current index (see get_pipeline_state).",
          Schema(new
          {
            type = "object",
            properties = new { index = new { type = "integer" } },
            required = new[] { "index" }
          })),

        ChatTool.CreateFunctionTool(
          "configure_object_detected_trigger",
          "Set one or more fields on an existing object-detected trigger. Omit any field you don't want to change.",
          BuildFieldSchema(
            typeof(ObjectDetectedTriggerModel),
            new[] { "index" },
            ("index", Field("integer", "Trigger index from get_pipeline_state")),
            ("model_id", Field("string", "Detection model id/name from available_detection_models, or empty string for 'no model'")),
            ("zone", Field("string", "One of available_zones, or 'Whole video'")))),

        ChatTool.CreateFunctionTool(
          "add_action",
          "Add a new action to the pipeline with default settings, then configure it with the matching configure_*_action tool.",
          Schema(new
          {
            type = "object",
            properties = new
            {
              type = new { type = "string", @enum = new[] { "record-video", "play-sound", "execute-command" } }
            },
            required = new[] { "type" }
          })),

        ChatTool.CreateFunctionTool(
          "remove_action",
          "Remove an action by its current index (see get_pipeline_state).",
          Schema(new
          {
            type = "object",
            properties = new { index = new { type = "integer" } },
            required = new[] { "index" }
          })),

        ChatTool.CreateFunctionTool(
          "configure_record_video_action",
          "Set fields on an existing record-video action. Omit any field you don't want to change.",
          BuildFieldSchema(
            typeof(RecordVideoActionModel),
            new[] { "index" },
            ("index", Field("integer", "")))),

        ChatTool.CreateFunctionTool(
          "configure_play_sound_action",
          "Set fields on an existing play-sound action. Omit any field you don't want to change.",
          BuildFieldSchema(
            typeof(PlaySoundActionModel),
            new[] { "index" },
            ("index", Field("integer", "")),
            ("sound", Field("string", "One of available_sounds")))),

        ChatTool.CreateFunctionTool(
          "configure_execute_command_action",
          "Set fields on an existing execute-command action. This runs a shell command on the user's machine — confirm the exact command with the user before calling this.",
          BuildFieldSchema(
            typeof(ExecuteCommandActionModel),
            new[] { "index" },
            ("index", Field("integer", "")))),
      };
    }
  }
}
