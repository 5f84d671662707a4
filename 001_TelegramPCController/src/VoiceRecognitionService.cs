/*
 * Captures microphone audio through NAudio as 16 kHz mono 16-bit samples, passes it to Vosk, and
 * turns the recognized text into actions on the PC. InitializeAsync must succeed first: it loads
 * the model, creates the shared recognizer and sets IsInitialized, which each listening path
 * checks. One-shot listening records into _waveIn until the first final result completes a
 * TaskCompletionSource or the timeout fires; on timeout the buffered raw audio is recognized again
 * from memory. Always-listening runs a polling loop on the thread pool with its own recognizer,
 * acts only on final phrases that start with the bot name and pass a two-second cooldown, and
 * matches the rest against enabled commands from CommandManager to press hotkeys, open URLs or
 * start programs. The two modes exclude each other through _isAlwaysListening and a non-null
 * _waveIn, and both apply a gain of 4 before recognition and level reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using NAudio.Wave;
using Vosk;
using Newtonsoft.Json.Linq;
using TelegramPCController.Models;

namespace TelegramPCController
{
    /// <summary>
    /// Owns the Vosk model, the shared recognizer and whichever capture device is open. Dispose
    /// stops both modes and releases them, after which IsInitialized is false.
    /// </summary>
    public class VoiceRecognitionService : IDisposable
    {
        /// <summary>
        /// Loaded once by InitializeAsync. The shared recognizer and each always-listening
        /// session's recognizer are both built from it.
        /// </summary>
        private Model _model;
        /// <summary>
        /// Shared by one-shot listening and RecognizeFromMemoryAsync. Each calls Reset before use,
        /// so whichever call comes later discards the other's unfinished utterance.
        /// </summary>
        private VoskRecognizer _recognizer;
        /// <summary>
        /// The single capture device currently open; non-null means a device is held. Both start
        /// methods refuse to begin while it is set. For one-shot listening it is cleared in
        /// WaveIn_RecordingStopped, and for always-listening by StopAlwaysListening or by the loop
        /// that created it.
        /// </summary>
        private WaveInEvent _waveIn;
        /// <summary>
        /// Raw, unamplified bytes of the current one-shot recording, kept so a timed-out listen can
        /// be recognized again from memory. Each start replaces it with a new stream.
        /// </summary>
        private MemoryStream _audioStream;
        private WaveFormat _waveFormat;
        private bool _isRecording;
        /// <summary>
        /// Completed by ProcessResult with the first final text of a one-shot listen. TrySetResult
        /// makes any later final results leave it unchanged.
        /// </summary>
        private TaskCompletionSource<string> _recognitionTaskSource;
        /// <summary>
        /// Token for the one-shot timeout delay. StopRecording cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Collects non-empty partial hypotheses separated by spaces. Cleared at the start of each
        /// one-shot listen.
        /// </summary>
        private System.Text.StringBuilder _partialResults;

        // Режим постоянного прослушивания
        private bool _isAlwaysListening;
        /// <summary>
        /// Replaced by each StartAlwaysListeningAsync. The loop compares its own token with this
        /// field's token to tell whether it still owns the shared flags.
        /// </summary>
        private CancellationTokenSource _alwaysListeningCts;
        /// <summary>
        /// Stored trimmed and lowercased, because recognized phrases are lowercased before the
        /// prefix test against it.
        /// </summary>
        private string _currentBotName = "бот";
        /// <summary>
        /// Time of the last accepted bot-name command. MinValue lets the very first command pass
        /// the cooldown.
        /// </summary>
        private DateTime _lastCommandTime = DateTime.MinValue;
        /// <summary>
        /// Final phrases arriving within 2000 ms of the last accepted command are dropped, whether
        /// or not they contain the bot name.
        /// </summary>
        private const int COMMAND_COOLDOWN_MS = 2000;

        public bool IsInitialized { get; private set; }
        public bool IsRecording => _isRecording;
        public bool IsAlwaysListening => _isAlwaysListening;

        public event Action<string> OnPartialResult;
        /// <summary>
        /// Raised for each non-empty, trimmed final text during one-shot listening only.
        /// Always-listening reports through OnAlwaysListeningLog and OnDirectCommand instead.
        /// </summary>
        public event Action<string> OnSpeechRecognized;
        /// <summary>
        /// Level from 0 to 1. A 0 is sent whenever recording stops.
        /// </summary>
        public event Action<float> OnAudioLevelChanged;
        /// <summary>
        /// Raised with the stored lowercased bot name when a final phrase starts with it.
        /// </summary>
        public event Action<string> OnBotNameDetected;
        public event Action<string, string> OnDirectCommand; // (botName, commandText)
        /// <summary>
        /// Status lines for always-listening and for direct command execution.
        /// </summary>
        public event Action<string> OnAlwaysListeningLog;

        public VoiceRecognitionService()
        {
            Logger.LogInfo("Создание VoiceRecognitionService");
            _partialResults = new System.Text.StringBuilder();
        }

        /// <summary>
        /// Loads the model from a folder and creates the shared recognizer. A missing folder shows
        /// a modal error box and returns false. Any other exception is logged and returns false,
        /// with IsInitialized left unchanged. The method contains no await, so it runs to
        /// completion on the caller's thread.
        /// </summary>
        public async Task<bool> InitializeAsync(string modelPath)
        {
            try
            {
                Logger.LogInfo($"Загрузка модели VOSK из {modelPath}");

                if (!Directory.Exists(modelPath))
                {
                    Logger.LogError($"Папка модели не найдена: {modelPath}");
                    MessageBox.Show($"Папка модели VOSK не найдена:\n{modelPath}\n\nПроверьте наличие файлов модели.",
                                   "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                _model = new Model(modelPath);
                // 16000 matches the 16 kHz WaveFormat used by every capture path, so Vosk reads
                // the samples at the rate they were recorded.
                _recognizer = new VoskRecognizer(_model, 16000.0f);
                // With zero alternatives, Vosk returns one hypothesis whose JSON has a top-level
                // "text" or "partial" field. Those fields are what every parser in this class
                // reads.
                _recognizer.SetMaxAlternatives(0);
                // Adds per-word details to final results. Only the "text" field is read here.
                _recognizer.SetWords(true);
                IsInitialized = true;
                Logger.LogInfo("✅ VOSK модель загружена");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка загрузки VOSK: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> InitializeVoskAsync(string modelPath) => await InitializeAsync(modelPath);

        /// <summary>
        /// Only sets IsInitialized and logs. No model or recognizer is created.
        /// </summary>
        public void InitializeSapi()
        {
            IsInitialized = true;
            Logger.LogInfo("SAPI инициализирован (заглушка)");
        }

        #region Постоянное прослушивание

        /// <summary>
        /// Starts always-listening and returns only when the session ends, because it awaits the
        /// loop. A call while already active, or while a one-shot recording holds _waveIn, logs a
        /// warning and returns at once. An uninitialized service throws InvalidOperationException.
        /// </summary>
        public async Task StartAlwaysListeningAsync(string botName)
        {
            if (_isAlwaysListening)
            {
                Logger.LogWarning("Постоянное прослушивание уже запущено");
                return;
            }

            // A one-shot recording still holds the device; it is not taken over.
            if (_waveIn != null)
            {
                Logger.LogWarning("Нельзя запустить постоянное прослушивание - активно обычное");
                return;
            }

            if (!IsInitialized)
            {
                Logger.LogError("VOSK не инициализирован для постоянного прослушивания");
                throw new InvalidOperationException("VOSK не инициализирован");
            }

            // A null or blank name falls back to the default name.
            if (string.IsNullOrWhiteSpace(botName))
                botName = "бот";

            _currentBotName = botName.Trim().ToLower();
            // The flag is set before the await, so a second concurrent call returns at the first
            // guard.
            _isAlwaysListening = true;
            _alwaysListeningCts = new CancellationTokenSource();

            Logger.LogInfo($"🎤 Запущено постоянное прослушивание. Имя бота: '{_currentBotName}'");
            OnAlwaysListeningLog?.Invoke($"🎤 Слушаю... Имя бота: '{_currentBotName}'");

            try
            {
                // Task.Run moves the blocking poll loop off the caller's thread. The await
                // finishes when the loop exits, whether after cancellation, a cleared flag or a
                // device error.
                await Task.Run(() => AlwaysListeningLoop(_alwaysListeningCts.Token));
            }
            catch (OperationCanceledException)
            {
                Logger.LogInfo("Постоянное прослушивание отменено");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка постоянного прослушивания: {ex.Message}");
                _isAlwaysListening = false;
                throw;
            }
        }

        /// <summary>
        /// Cancels the loop's token, then stops and disposes the device here rather than waiting
        /// for the loop's next poll. It clears the flags at once, so IsAlwaysListening and
        /// IsRecording turn false immediately and a new session can start. The loop's finally later
        /// repeats the release.
        /// </summary>
        public void StopAlwaysListening()
        {
            if (!_isAlwaysListening)
                return;

            Logger.LogInfo("⏹ Остановка постоянного прослушивания");
            OnAlwaysListeningLog?.Invoke("⏹ Постоянное прослушивание остановлено");

            // Cancelling first makes the poll loop exit on its next 100 ms check.
            _alwaysListeningCts?.Cancel();

            try
            {
                _waveIn?.StopRecording();
                _waveIn?.Dispose();
                _waveIn = null;
            }
            catch { }

            _isAlwaysListening = false;
            _isRecording = false;
            NotifyAudioLevel(0f);
        }

        /// <summary>
        /// Runs on a thread-pool thread for the whole session. It builds its own recognizer from
        /// the shared model, so the one-shot recognizer's state is not touched. It then opens
        /// device 0 at 16 kHz mono, handles audio in the DataAvailable callback, and parks this
        /// thread in a sleep loop until cancellation or a cleared flag.
        /// </summary>
        private void AlwaysListeningLoop(CancellationToken token)
        {
            VoskRecognizer alwaysRecognizer = null;
            WaveInEvent ownWaveIn = null;

            try
            {
                alwaysRecognizer = new VoskRecognizer(_model, 16000.0f);
                alwaysRecognizer.SetMaxAlternatives(0);
                alwaysRecognizer.SetWords(true);

                // Проверяем микрофон
                if (WaveIn.DeviceCount == 0)
                {
                    // Thrown inside the try, so it is only logged and reported through
                    // OnAlwaysListeningLog. The finally then clears the flags, and
                    // StartAlwaysListeningAsync returns normally.
                    throw new InvalidOperationException("Микрофон не найден в системе.");
                }

                // Настраиваем запись
                _audioStream = new MemoryStream();
                // Same rate as the recognizer, which reads the bytes as 16 kHz 16-bit samples.
                _waveFormat = new WaveFormat(16000, 1);
                _waveIn = ownWaveIn = new WaveInEvent();
                _waveIn.DeviceNumber = 0;
                _waveIn.WaveFormat = _waveFormat;
                // 200 ms buffers: 16000 samples/s × 0.2 s × 2 bytes = 6400 bytes per callback.
                _waveIn.BufferMilliseconds = 200;

                Logger.LogInfo($"Запись с устройства: {WaveIn.GetCapabilities(0).ProductName}");

                // Подписываемся на события
                _waveIn.DataAvailable += (sender, e) =>
                {
                    try
                    {
                        // Buffers that arrive after StopAlwaysListening cleared the flag are
                        // dropped.
                        if (!_isAlwaysListening)
                            return;

                        // Gain of 4 with clipping. Both the level meter and the recognizer see the
                        // amplified samples.
                        byte[] amplifiedData = AmplifyAudio(e.Buffer, e.BytesRecorded, 4.0f);
                        RaiseAudioLevel(amplifiedData, amplifiedData.Length);

                        // True when Vosk has closed an utterance; only then is a final result
                        // read. Otherwise the running partial hypothesis is read.
                        if (alwaysRecognizer.AcceptWaveform(amplifiedData, amplifiedData.Length))
                        {
                            string result = alwaysRecognizer.Result();
                            ProcessAlwaysListeningResult(result);
                        }
                        else
                        {
                            string partialResult = alwaysRecognizer.PartialResult();
                            ProcessAlwaysListeningPartial(partialResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Ошибка в цикле прослушивания: {ex.Message}");
                    }
                };

                _waveIn.StartRecording();
                _isRecording = true;

                Logger.LogInfo("🎤 Постоянное прослушивание активно");

                // Бесконечный цикл с ожиданием отмены
                while (!token.IsCancellationRequested && _isAlwaysListening)
                {
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Критическая ошибка в AlwaysListeningLoop: {ex.Message}");
                OnAlwaysListeningLog?.Invoke($"❌ Ошибка микрофона: {ex.Message}");
            }
            finally
            {
                // StopAlwaysListening may already have stopped and disposed the device. The
                // null-conditionals and the empty catch make the second release harmless. Only
                // this loop's own device is released; a session started since then keeps its own.
                try
                {
                    ownWaveIn?.StopRecording();
                    ownWaveIn?.Dispose();
                    if (_waveIn == ownWaveIn) _waveIn = null;
                }
                catch { }

                try
                {
                    alwaysRecognizer?.Dispose();
                }
                catch { }

                // The flags are also cleared on error, so a failed start leaves the service able
                // to start again. A session started since this loop was stopped owns them.
                if (_alwaysListeningCts.Token == token)
                {
                    _isRecording = false;
                    _isAlwaysListening = false;
                    NotifyAudioLevel(0f);
                }

                Logger.LogInfo("Цикл постоянного прослушивания завершён");
            }
        }

        /// <summary>
        /// Only shows the running hypothesis; partials never trigger commands. Malformed JSON is
        /// ignored.
        /// </summary>
        private void ProcessAlwaysListeningPartial(string jsonResult)
        {
            try
            {
                var json = JObject.Parse(jsonResult);
                var partial = json["partial"]?.ToString();

                if (!string.IsNullOrWhiteSpace(partial))
                {
                    string cleanedPartial = partial.Trim().ToLower();

                    // Показываем в логе то, что слышим
                    OnAlwaysListeningLog?.Invoke($"👂 Слышу: {cleanedPartial}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Handles one final phrase of always-listening. It lowercases the phrase, drops it during
        /// the cooldown, and acts only when the phrase begins with the bot name. With the name
        /// "бот", "бот, открой браузер" leaves ", открой браузер" after the name is cut off, and
        /// the TrimStart below turns that into "открой браузер".
        /// </summary>
        private void ProcessAlwaysListeningResult(string jsonResult)
        {
            try
            {
                var json = JObject.Parse(jsonResult);
                var text = json["text"]?.ToString();

                if (string.IsNullOrWhiteSpace(text))
                    return;

                string cleanedText = text.Trim().ToLower();
                Logger.LogInfo($"🎧 Постоянное прослушивание: '{cleanedText}'");
                OnAlwaysListeningLog?.Invoke($"🗣 Распознано: {cleanedText}");

                // Проверяем кулдаун
                var timeSinceLastCommand = (DateTime.Now - _lastCommandTime).TotalMilliseconds;
                if (timeSinceLastCommand < COMMAND_COOLDOWN_MS)
                {
                    Logger.LogInfo($"⏳ Кулдаун команды ({timeSinceLastCommand}ms < {COMMAND_COOLDOWN_MS}ms)");
                    return;
                }

                // Проверяем, что речь начинается с имени бота
                if (cleanedText.StartsWith(_currentBotName))
                {
                    // Извлекаем команду после имени бота
                    string commandPart = cleanedText.Substring(_currentBotName.Length).Trim();

                    // Убираем возможные знаки препинания в начале
                    commandPart = commandPart.TrimStart(',', '.', '!', '?', ' ').Trim();

                    Logger.LogInfo($"✨ Имя бота обнаружено! Команда: '{commandPart}'");

                    // Сообщаем, что имя услышано
                    OnBotNameDetected?.Invoke(_currentBotName);

                    // Отправляем команду на выполнение
                    OnDirectCommand?.Invoke(_currentBotName, commandPart);
                    OnAlwaysListeningLog?.Invoke($"✅ Команда для бота: '{commandPart}'");

                    // Обновляем время последней команды
                    _lastCommandTime = DateTime.Now;

                    // Выполняем команду
                    Task.Run(() => ExecuteDirectCommand(commandPart));
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка обработки результата постоянного прослушивания: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds one enabled command for the spoken text in three passes, each tried only if the
        /// previous one found nothing, and runs it with ExecuteCommandDirectly. commandText arrives
        /// lowercased, which the containment passes rely on, since they compare ordinally against
        /// lowercased triggers and names.
        /// </summary>
        private void ExecuteDirectCommand(string commandText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(commandText))
                {
                    OnAlwaysListeningLog?.Invoke("⚠\uFE0F Пустая команда");
                    return;
                }

                Logger.LogInfo($"🎯 Выполнение прямой команды: '{commandText}'");

                // Получаем все доступные команды из CommandManager
                var allCommands = CommandManager.GetCommands().Where(c => c.IsEnabled).ToList();

                // Ищем лучшее совпадение
                Command bestMatch = null;

                // 1. Точное совпадение
                bestMatch = allCommands.FirstOrDefault(c =>
                    c.Name.Equals(commandText, StringComparison.OrdinalIgnoreCase));

                // 2. Поиск по голосовым триггерам
                if (bestMatch == null)
                {
                    // Triggers are split on ',' or ';', trimmed and lowercased. A command matches
                    // when the text contains a trigger or a trigger contains the text. With
                    // triggers "браузер; открой браузер", both "открой браузер пожалуйста"
                    // (contains "браузер") and "браузер" match. The first matching command in list
                    // order wins.
                    foreach (var cmd in allCommands.Where(c => c.IsVoiceEnabled && !string.IsNullOrEmpty(c.VoiceTriggers)))
                    {
                        var triggers = cmd.VoiceTriggers.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim().ToLower())
                            .Where(t => t.Length > 0)
                            .ToList();

                        if (triggers.Any(t => commandText.Contains(t) || t.Contains(commandText)))
                        {
                            bestMatch = cmd;
                            break;
                        }
                    }
                }

                // 3. Поиск по частичному совпадению имени
                if (bestMatch == null)
                {
                    // Name containment in either direction. For example, the text "браузер"
                    // matches a command named "Открыть браузер" because the lowercased name
                    // contains it.
                    bestMatch = allCommands.FirstOrDefault(c =>
                        commandText.Contains(c.Name.ToLower()) ||
                        c.Name.ToLower().Contains(commandText));
                }

                if (bestMatch != null)
                {
                    Logger.LogInfo($"✅ Найдена команда: '{bestMatch.Name}'");
                    OnAlwaysListeningLog?.Invoke($"✅ Выполняю: {bestMatch.Name}");
                    ExecuteCommandDirectly(bestMatch);
                }
                else
                {
                    Logger.LogWarning($"❌ Команда не найдена: '{commandText}'");
                    OnAlwaysListeningLog?.Invoke($"❌ Команда не найдена: '{commandText}'");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка выполнения прямой команды: {ex.Message}");
                OnAlwaysListeningLog?.Invoke($"❌ Ошибка: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks one action by a fixed priority. The hotkey branch runs if the type is Hotkey or a
        /// Hotkey string is set. Otherwise a URL opens when the type is URL and Url is set.
        /// Otherwise ProgramPath is started for any type. A command matching none of these does
        /// nothing and reports nothing.
        /// </summary>
        internal void ExecuteCommandDirectly(Command command)
        {
            try
            {
                // Выполняем команду напрямую (без делегата)
                if (command.Type == CommandType.Hotkey || !string.IsNullOrEmpty(command.Hotkey))
                {
                    bool success = false;
                    // Within this branch a Hotkey string wins over KeySequence. With neither set,
                    // success stays false and the failure line is reported.
                    if (!string.IsNullOrEmpty(command.Hotkey))
                    {
                        success = HotkeyManager.ExecuteHotkey(command.Hotkey);
                    }
                    else if (!string.IsNullOrEmpty(command.KeySequence))
                    {
                        success = HotkeyManager.ExecuteKeySequence(command.KeySequence);
                    }

                    if (success)
                    {
                        OnAlwaysListeningLog?.Invoke($"✅ Горячие клавиши '{command.Name}' выполнены");
                    }
                    else
                    {
                        OnAlwaysListeningLog?.Invoke($"❌ Не удалось выполнить '{command.Name}'");
                    }
                }
                else if (command.Type == CommandType.URL && !string.IsNullOrEmpty(command.Url))
                {
                    try
                    {
                        // UseShellExecute hands the URL to the system's default handler rather
                        // than treating it as an executable path.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = command.Url,
                            UseShellExecute = true
                        });
                        OnAlwaysListeningLog?.Invoke($"✅ Открыт URL: {command.Url}");
                    }
                    catch (Exception ex)
                    {
                        OnAlwaysListeningLog?.Invoke($"❌ Ошибка URL: {ex.Message}");
                    }
                }
                else if (!string.IsNullOrEmpty(command.ProgramPath))
                {
                    try
                    {
                        string path = command.ProgramPath;
                        // A relative path is resolved against the folder of the executing
                        // assembly, not the current directory. For example, "tools\app.exe"
                        // becomes that folder joined with "tools\app.exe".
                        if (!System.IO.Path.IsPathRooted(path))
                        {
                            path = System.IO.Path.Combine(
                                System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                                path);
                        }

                        // Paths ending in ".url" are started even when File.Exists is false,
                        // leaving resolution to the shell.
                        if (System.IO.File.Exists(path) || path.EndsWith(".url"))
                        {
                            var process = new System.Diagnostics.Process();
                            process.StartInfo.FileName = path;

                            if (!string.IsNullOrEmpty(command.Arguments))
                            {
                                process.StartInfo.Arguments = command.Arguments;
                            }

                            // The target's own folder becomes its working directory, so relative
                            // file access by the started program resolves there.
                            process.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(path);
                            process.StartInfo.UseShellExecute = true;
                            process.StartInfo.CreateNoWindow = true;
                            process.Start();
                            OnAlwaysListeningLog?.Invoke($"✅ Запущено: {command.Name}");
                        }
                        else
                        {
                            OnAlwaysListeningLog?.Invoke($"❌ Файл не найден: {path}");
                        }
                    }
                    catch (Exception ex)
                    {
                        OnAlwaysListeningLog?.Invoke($"❌ Ошибка запуска: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка ExecuteCommandDirectly: {ex.Message}");
            }
        }

        #endregion

        #region Обычное прослушивание

        /// <summary>
        /// Records one command and returns its text. It returns null when always-listening is
        /// active, the service is uninitialized, a device is still held, recording cannot start,
        /// nothing is recognized, or an error occurs. _waveIn is cleared only when RecordingStopped
        /// fires, which can happen shortly after a previous listen returned, so a call made right
        /// after can also return null. The first final result from the live recognizer wins; on
        /// timeout the raw recording is recognized again as a whole.
        /// </summary>
        public async Task<string> StartListeningAsync(int timeoutSeconds = 10)
        {
            // Если активно постоянное прослушивание - не запускаем обычное
            if (_isAlwaysListening)
            {
                Logger.LogWarning("Нельзя запустить обычное прослушивание - активно постоянное");
                return null;
            }

            try
            {
                if (!IsInitialized)
                {
                    Logger.LogError("VOSK не инициализирован");
                    return null;
                }
                // A listen still recording keeps its completion and cancel sources.
                if (_waveIn != null)
                    return null;
                Logger.LogInfo($"Начинаю слушать команду ({timeoutSeconds} сек)...");
                _recognitionTaskSource = new TaskCompletionSource<string>();
                _cancellationTokenSource = new CancellationTokenSource();
                _partialResults.Clear();
                // Clears any utterance left in the shared recognizer by an earlier listen or by
                // RecognizeFromMemoryAsync.
                _recognizer.Reset();

                if (!StartRecording())
                    return null;

                // The delay uses the token that StopRecording cancels. For example, timeoutSeconds
                // 10 waits at most 10000 ms.
                var timeoutTask = Task.Delay(timeoutSeconds * 1000, _cancellationTokenSource.Token);
                var completedTask = await Task.WhenAny(_recognitionTaskSource.Task, timeoutTask);
                // Stops the device on both outcomes. The device is disposed later, in
                // WaveIn_RecordingStopped.
                StopRecording();

                if (completedTask == timeoutTask)
                {
                    Logger.LogInfo("Таймаут ожидания команды");
                    // The stream holds raw, unamplified bytes. RecognizeFromMemoryAsync applies
                    // the same gain of 4 before feeding them to the recognizer.
                    if (_audioStream != null && _audioStream.Length > 0)
                        return await RecognizeFromMemoryAsync(_audioStream.ToArray());
                    return null;
                }
                // The task has already completed here, so this returns the first final text
                // without waiting.
                return await _recognitionTaskSource.Task;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка при прослушивании: {ex.Message}");
                StopRecording();
                return null;
            }
        }

        /// <summary>
        /// Opens device 0 for one-shot listening with 100 ms buffers (3200 bytes at 16 kHz mono
        /// 16-bit) and wires both handlers. It returns false before touching anything if a device
        /// is already held or the service is uninitialized, and returns false after logging if
        /// opening fails.
        /// </summary>
        private bool StartRecording()
        {
            try
            {
                if (_waveIn != null || !IsInitialized)
                    return false;

                _audioStream = new MemoryStream();
                _waveFormat = new WaveFormat(16000, 1);
                _waveIn = new WaveInEvent();
                _waveIn.DeviceNumber = 0;
                _waveIn.WaveFormat = _waveFormat;
                _waveIn.BufferMilliseconds = 100;

                Logger.LogInfo($"Запись с устройства: {WaveIn.GetCapabilities(0).ProductName}");
                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.RecordingStopped += WaveIn_RecordingStopped;
                _waveIn.StartRecording();
                _isRecording = true;
                Logger.LogInfo("🎤 Запись начата");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка запуска записи: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stores the raw bytes for a possible timeout re-run, then sends an amplified copy to the
        /// meter and the shared recognizer. A final result completes the pending listen through
        /// ProcessResult.
        /// </summary>
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                // Если активно постоянное прослушивание - игнорируем
                if (_isAlwaysListening)
                    return;

                _audioStream?.Write(e.Buffer, 0, e.BytesRecorded);
                byte[] amplifiedData = AmplifyAudio(e.Buffer, e.BytesRecorded, 4.0f);
                RaiseAudioLevel(amplifiedData, amplifiedData.Length);

                if (_recognizer.AcceptWaveform(amplifiedData, amplifiedData.Length))
                {
                    string result = _recognizer.Result();
                    Logger.LogDebug($"Получен результат в реальном времени: {result}");
                    ProcessResult(result);
                }
                else
                {
                    string partialResult = _recognizer.PartialResult();
                    ProcessPartialResult(partialResult);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка обработки аудио: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts a buffer to a 0–1 level: the RMS of the 16-bit samples scaled to [-1, 1),
        /// multiplied by 2.4 and capped at 1. For example, an RMS of 0.1 gives 0.24, and anything
        /// from about 0.417 upward gives 1. A trailing odd byte is ignored, and fewer than 2 bytes
        /// report 0.
        /// </summary>
        private void RaiseAudioLevel(byte[] audioData, int bytesRecorded)
        {
            if (audioData == null || bytesRecorded < 2)
            {
                NotifyAudioLevel(0f);
                return;
            }

            int length = Math.Min(bytesRecorded, audioData.Length);
            length -= length % 2;
            if (length <= 0)
            {
                NotifyAudioLevel(0f);
                return;
            }

            double accumulator = 0d;
            int samples = 0;
            for (int i = 0; i < length; i += 2)
            {
                // Dividing by 32768 maps -32768 to exactly -1.
                double normalized = BitConverter.ToInt16(audioData, i) / 32768d;
                accumulator += normalized * normalized;
                samples++;
            }

            float rms = samples == 0 ? 0f : (float)Math.Sqrt(accumulator / samples);
            NotifyAudioLevel(Math.Min(1f, rms * 2.4f));
        }

        /// <summary>
        /// Subscriber exceptions are swallowed, so a failing handler cannot break the audio
        /// callback or the stop paths.
        /// </summary>
        private void NotifyAudioLevel(float level)
        {
            try
            {
                OnAudioLevelChanged?.Invoke(level);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a new buffer of 16-bit samples multiplied by the gain and clipped to the short
        /// range; the input is left as it is. With gain 4, 1000 becomes 4000, 10000 gives 40000 and
        /// clips to 32767, and -9000 gives -36000 and clips to -32768. An odd byte count drops the
        /// last byte, and a count of zero or less returns an empty array.
        /// </summary>
        private byte[] AmplifyAudio(byte[] audioData, int bytesRecorded, float gain)
        {
            try
            {
                if (bytesRecorded % 2 != 0)
                    bytesRecorded--;
                if (bytesRecorded <= 0)
                    return new byte[0];

                byte[] result = new byte[bytesRecorded];
                for (int i = 0; i < bytesRecorded; i += 2)
                {
                    // If bytesRecorded exceeds the buffer length, the remaining output bytes stay
                    // zero.
                    if (i + 1 >= audioData.Length)
                        break;
                    // Reading and writing both use BitConverter, so the byte order is the same on
                    // input and output.
                    short sample = BitConverter.ToInt16(audioData, i);
                    float amplified = sample * gain;
                    if (amplified > 32767)
                        amplified = 32767;
                    if (amplified < -32768)
                        amplified = -32768;
                    // After clipping, the float-to-short cast truncates toward zero.
                    sample = (short)amplified;
                    byte[] bytes = BitConverter.GetBytes(sample);
                    result[i] = bytes[0];
                    if (i + 1 < result.Length)
                        result[i + 1] = bytes[1];
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка в AmplifyAudio: {ex.Message}");
                // On failure the original, unamplified buffer is returned at its full length.
                return audioData;
            }
        }

        /// <summary>
        /// Fires after StopRecording. This is where one-shot listening releases the device and
        /// clears _waveIn, which lets the next StartListeningAsync or StartAlwaysListeningAsync
        /// proceed.
        /// </summary>
        private void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            try
            {
                _waveIn?.Dispose();
                _waveIn = null;
                _isRecording = false;
                NotifyAudioLevel(0f);
                Logger.LogInfo("Запись остановлена (событие)");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка остановки записи: {ex.Message}");
            }
        }

        /// <summary>
        /// Completes the pending listen with the first non-empty final text, keeping its original
        /// case. OnSpeechRecognized fires for every such text, including later ones while the
        /// device is still recording.
        /// </summary>
        private void ProcessResult(string jsonResult)
        {
            try
            {
                var json = JObject.Parse(jsonResult);
                var text = json["text"]?.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    string cleanedText = text.Trim();
                    Logger.LogInfo($"🗣\uFE0F VOSK распознал в реальном времени: '{cleanedText}'");
                    _recognitionTaskSource?.TrySetResult(cleanedText);
                    OnSpeechRecognized?.Invoke(cleanedText);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка парсинга результата: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on every buffer that yields a non-empty partial, so the same hypothesis can be
        /// appended and raised many times.
        /// </summary>
        private void ProcessPartialResult(string jsonResult)
        {
            try
            {
                var json = JObject.Parse(jsonResult);
                var partial = json["partial"]?.ToString();
                if (!string.IsNullOrWhiteSpace(partial))
                {
                    string cleanedPartial = partial.Trim();
                    if (!string.IsNullOrWhiteSpace(cleanedPartial))
                    {
                        _partialResults.Append(cleanedPartial + " ");
                        OnPartialResult?.Invoke(cleanedPartial);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Ends a one-shot listen early. Cancelling the token completes the delay task as
        /// cancelled, so WhenAny returns it and StartListeningAsync takes the timeout path,
        /// recognizing whatever was recorded.
        /// </summary>
        public void StopListening()
        {
            StopRecording();
        }

        /// <summary>
        /// Stops whichever device _waveIn holds, then cancels the one-shot timeout token. Errors
        /// are logged, not thrown.
        /// </summary>
        private void StopRecording()
        {
            try
            {
                _waveIn?.StopRecording();
                _cancellationTokenSource?.Cancel();
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка остановки записи: {ex.Message}");
            }
        }

        #endregion

        #region Распознавание из памяти

        /// <summary>
        /// Recognizes a whole buffer of 16 kHz mono 16-bit samples with the shared recognizer,
        /// after resetting it and applying a gain of 4. Audio is fed in 4096-byte chunks (2048
        /// samples, 128 ms), so a 10000-byte buffer goes in as 4096, 4096 and 1808 bytes. Each
        /// non-empty final text replaces the previous one, so only the last utterance's text is
        /// returned, trimmed, or null if there is none. No step is awaited, so it runs
        /// synchronously.
        /// </summary>
        public async Task<string> RecognizeFromMemoryAsync(byte[] audioData)
        {
            try
            {
                if (!IsInitialized)
                    return null;
                if (audioData == null || audioData.Length == 0)
                    return null;

                Logger.LogInfo($"Начинаю распознавание из памяти: {audioData.Length} байт");
                _recognizer.Reset();

                byte[] amplifiedData = AmplifyAudio(audioData, audioData.Length, 4.0f);
                if (amplifiedData == null || amplifiedData.Length == 0)
                    return null;

                int chunkSize = 4096;
                string finalResult = null;

                for (int i = 0; i < amplifiedData.Length; i += chunkSize)
                {
                    int count = Math.Min(chunkSize, amplifiedData.Length - i);
                    if (count <= 0) break;

                    byte[] chunk = new byte[count];
                    Buffer.BlockCopy(amplifiedData, i, chunk, 0, count);

                    if (_recognizer.AcceptWaveform(chunk, count))
                    {
                        var result = JObject.Parse(_recognizer.Result());
                        var text = result["text"]?.ToString();
                        if (!string.IsNullOrEmpty(text))
                            finalResult = text;
                    }
                }

                // FinalResult closes the utterance still open after the last chunk. A non-empty
                // text here overrides any earlier one.
                var lastResult = JObject.Parse(_recognizer.FinalResult());
                var lastText = lastResult["text"]?.ToString();
                if (!string.IsNullOrEmpty(lastText))
                    finalResult = lastText;

                if (!string.IsNullOrEmpty(finalResult))
                {
                    Logger.LogInfo($"✅ Распознано из памяти: '{finalResult}'");
                    return finalResult.Trim();
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка распознавания из памяти: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the file's bytes as they are and passes all of them to RecognizeFromMemoryAsync,
        /// which treats every byte pair as a sample. Returns null when uninitialized, when the file
        /// is missing, or on any error.
        /// </summary>
        public async Task<string> RecognizeFromFileAsync(string wavFilePath)
        {
            try
            {
                if (!IsInitialized || !File.Exists(wavFilePath))
                    return null;

                byte[] audioData;
                using (var fileStream = new FileStream(wavFilePath, FileMode.Open, FileAccess.Read))
                {
                    audioData = new byte[fileStream.Length];
                    await fileStream.ReadAsync(audioData, 0, audioData.Length);
                }
                return await RecognizeFromMemoryAsync(audioData);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка распознавания из файла: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Парсинг команд

        public string ParseVoiceCommand(string recognizedText, List<Command> commands) => ParseCommand(recognizedText, commands);

        /// <summary>
        /// Maps recognized text to a command name, using the given list or CommandManager's when
        /// null, and keeps only enabled commands. Triggers are tried first across all commands in
        /// list order, with containment in either direction. After that, a name counts only when
        /// the text contains it. Unlike ExecuteDirectCommand there is no exact-name pass. For
        /// example, "Открой Браузер" becomes "открой браузер" and matches the trigger "браузер".
        /// </summary>
        public string ParseCommand(string recognizedText, List<Command> commands = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(recognizedText))
                    return null;

                string text = recognizedText.ToLower().Trim();
                var availableCommands = (commands ?? CommandManager.GetCommands()).Where(c => c.IsEnabled).ToList();
                if (availableCommands.Count == 0)
                    return null;

                foreach (var cmd in availableCommands)
                {
                    if (cmd.IsVoiceEnabled && !string.IsNullOrEmpty(cmd.VoiceTriggers))
                    {
                        var triggers = cmd.VoiceTriggers.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim().ToLower()).Where(t => t.Length > 0).ToList();
                        foreach (var trigger in triggers)
                        {
                            if (text.Contains(trigger) || trigger.Contains(text))
                                return cmd.Name;
                        }
                    }
                }

                foreach (var cmd in availableCommands)
                {
                    if (text.Contains(cmd.Name.ToLower()))
                        return cmd.Name;
                }
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка парсинга: {ex.Message}");
                return null;
            }
        }

        #endregion

        public async Task<bool> TestMicrophoneAsync()
        {
            return await Task.Run(() => TestMicrophone());
        }

        /// <summary>
        /// Opens device 0 at 16 kHz mono, records for 500 ms and stops. True means the device
        /// opened and ran without throwing, not that any sound was heard.
        /// </summary>
        public bool TestMicrophone()
        {
            try
            {
                if (WaveIn.DeviceCount == 0) return false;
                using (var testWaveIn = new WaveInEvent())
                {
                    testWaveIn.DeviceNumber = 0;
                    testWaveIn.WaveFormat = new WaveFormat(16000, 1);
                    testWaveIn.StartRecording();
                    Thread.Sleep(500);
                    testWaveIn.StopRecording();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stops always-listening and any one-shot recording. It then releases the stream, the
        /// recognizer, and last the model the recognizer was built from, and clears IsInitialized,
        /// so later listen calls return null or throw. Errors are logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopAlwaysListening();
                StopRecording();
                _audioStream?.Dispose(); _audioStream = null;
                _recognizer?.Dispose(); _recognizer = null;
                _model?.Dispose(); _model = null;
                IsInitialized = false;
                Logger.LogInfo("Ресурсы VOSK освобождены");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Ошибка при освобождении ресурсов: {ex.Message}");
            }
        }
    }
}
