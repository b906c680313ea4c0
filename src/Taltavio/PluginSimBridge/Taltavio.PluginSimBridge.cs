namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// 连接状态
    /// </summary>
    public enum Status
    {
        disconnect = 0, // 无连接
        connecting = 1, // 连接中
        connected = 2, // 已连接
        ble_connecting = 3, // 配对中
        ble_connected = 4, // 已配对
    };

    /// <summary>
    /// 升级状态
    /// </summary>
    public enum UPDATA_Status
    {
        init = 0,               //等待初始化
        open_null = 1,          //未打开串口
        open_fail = 2,          //未打开串口
        /// <summary>
        /// No stage uses 3, so the values are not contiguous and cannot be used as a step count.
        /// </summary>
        updata_swm32s_ready = 4,     //SWM32扫描到等待升级
        updata_swm32s_write = 5,     //SWM32正在写入
        updata_swm32s_ucode = 6,     //SWM32正在验证
        updata_swm32s_copy = 7,     //SWM32正在复制
        updata_swm32s_finish = 8,     //SWM32下载完成
        updata_825x_start = 9,     //825x开始升级
        updata_825x_write = 10,     //825x正在下载
        updata_825x_end = 11,     //825x下载完成
        updata_825x_result = 12,     //825x获取升级结果
    }

    public enum errorHeader
    {
        err_null = 1, // 错误
        crc_error = 2, // CRC校验错误
        flash_error = 3, // Flash写入错误
        flash_start = 4, // Flash开始操作    
        flash_success = 10 // Flash写入成功
    }

    public enum frameHeader
    {
        img_start = 1, // 开始传输图像数据 
        img_end = 2, // 图像数据传输结束   
        led = 3, // 设置环境灯颜色    
        setting = 4, // 设置配置参数    
        fw_start = 5, // 开始升级固件     
        /// <summary>
        /// fw_write, fw_flashing and fw_end_restart take 6, 7 and 8 implicitly, so inserting a
        /// member here shifts their codes and collides with img_end_full_frame at 9.
        /// </summary>
        fw_write, // 通知下位机开始向对应偏移位置写数据
        fw_flashing, // 下位机开始写Flash
        fw_end_restart, // 固件传输完毕并等待下位机重启   
        img_end_full_frame = 9, // 图像数据传输结束（强制全帧刷新） 
        clutchpaddle = 10, // 设置离合拨片参数
        optionpaddle = 11, // 设置辅助拨片参数
        encoderwidth = 12, // 设置拨片编码器参数
        getsetting = 13, // 获取设置参数
        redline = 16, // 设置换挡灯参数
        show_poweroff_logo = 19, // 关机并显示图标
        fw_wait_in_bootload = 20, // 等待升级包开始传输
        swm_fw_sync = 21, // 设置BIN信息以等待USB线程接住升级包
        /// <summary>
        /// swm_fw_erase through swm_fw_copy take 22 to 25 implicitly, following swm_fw_sync at 21;
        /// their order fixes their codes.
        /// </summary>
        swm_fw_erase,
        swm_fw_write, // 写BIN包
        swm_fw_ucode, // 计算CRC
        swm_fw_copy, // Flash中复制后续BIN包
        swm_iap_write_operation = 30, // swm32 iap 写操作
        swm_iap_read_operation = 31, // swm32 iap 读操作
        fw_null = 255 // 错误/未初始化
    }

    /// <summary>
    /// Here 1 means ok, while in errorHeader 1 means err_null, so a reply code must be read with
    /// the enum matching its device.
    /// </summary>
    public enum swm_errorHeader
    {
        err_null = 0, // 初始
        ok = 1, // OK
        crc_error = 2, // CRC校验错误
        flash_error = 3, // Flash写入错误
        flash_success = 10 // Flash写入成功
    }
}
